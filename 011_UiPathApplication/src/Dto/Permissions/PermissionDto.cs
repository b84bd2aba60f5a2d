/*
 * One permission by name and whether it is granted; RoleId and TenantId are nullable, so a row may
 * belong to no role or tenant.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto.Permissions
{
    public class PermissionDto : EntityDto<long>
    {
        public string Name { get; set; }

        public bool IsGranted { get; set; }

        public int? RoleId { get; set; }

        public int? TenantId { get; set; }
    }
}
