/*
 * Lists available time zones as name/value pairs.
 */
using Abp.Application.Services.Dto;

namespace UiPath.Application.Interfaces
{
    public interface ITimeZoneService
    {
        ListResultDto<NameValueDto> GetTimezones();
    }
}
