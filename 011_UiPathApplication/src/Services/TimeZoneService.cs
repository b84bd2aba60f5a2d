/*
 * Lists the time zones installed on the host, each as a name/value pair of display name and id.
 * The id is the form that TimeZoneInfo.FindSystemTimeZoneById resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Application.Services.Dto;
using UiPath.Application.Interfaces;

namespace UiPath.Application.Services
{
    public class TimeZoneService : UiPathAppServiceBase, ITimeZoneService
    {
        public ListResultDto<NameValueDto> GetTimezones()
        {
            return new ListResultDto<NameValueDto>(GetTimezoneInfos());
        }

        private List<NameValueDto> GetTimezoneInfos()
        {
            return TimeZoneInfo.GetSystemTimeZones()
                .Select(tz => new NameValueDto(tz.DisplayName, tz.Id)).ToList();
        }
    }
}
