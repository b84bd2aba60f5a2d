/*
 * Links a user id and a role id, with their names, as one user-role assignment keyed by a long id.
 */
using Abp.Application.Services.Dto;
using UiPath.Core.Users.Dto;
using UiPath.Application.Dto.Roles;


namespace UiPath.Application.Dto.Roles
{
    public class UserRoleDto : EntityDto<long>
    {
        public long UserId  { get; set; }
        public int RoleId { get; set; }
        public string UserName { get; set; }
        public string RoleName { get; set; }
    }
}
