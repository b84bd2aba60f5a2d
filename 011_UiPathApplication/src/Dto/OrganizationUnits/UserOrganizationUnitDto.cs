/*
 * Links one user to one organization unit by both Ids and carries both names for display.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto.OrganizationUnits
{
    public class UserOrganizationUnitDto : EntityDto<long>
    {
        public long UserId { get; set; }

        public long OrganizationUnitId { get; set; }

        public string OrganizationUnitName { get; set; }

        public string UserName { get; set; }
    }
}
