using System;
using System.Collections.Generic;
using UiPath.Application.Dto.Roles;

namespace UiPath.Core.Users.Dto
{
    /// <summary>
    /// A user with its roles.
    /// </summary>
    public class UserDto : SimpleUserDto
    {
        public IList<UserRoleDto> UserRoles { get; set; }
    }
}
