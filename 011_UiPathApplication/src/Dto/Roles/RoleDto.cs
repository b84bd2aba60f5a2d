/*
 * Carries a role's name, display name, groups, static flag and permissions. An editable flag is
 * derived from the static flag and the name.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace UiPath.Application.Dto.Roles
{
    public class RoleDto : EntityDto<int>
    {
        [MaxLength(32)]
        public string Name { get; set; }
		[MaxLength(64)]
        public string DisplayName { get; set; }

        public string Groups { get; set; }
        public bool IsStatic { get; set; }
        public bool IsEditable
        {
            // Roles that are not static are editable, and so is a static role only when its Name
            // is exactly "Robot" (case-sensitive). The empty setter ignores incoming values.
            get => !IsStatic || Name == "Robot";
            set { }
        }

        [JsonIgnore]
        public IEnumerable<Permissions.PermissionDto> Permissions { get; set; }
    }
}
