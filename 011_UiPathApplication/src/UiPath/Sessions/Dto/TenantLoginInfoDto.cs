/*
 * Login view of a tenant, filled by AutoMapper from a UiTenant entity, with the Id coming from
 * EntityDto.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using UiPath.Core.Model.MultiTenancy;

namespace UiPath.Sessions.Dto
{
    [AutoMapFrom(typeof(UiTenant))]
    public class TenantLoginInfoDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }
    }
}
