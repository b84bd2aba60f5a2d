using System.Collections.Generic;

namespace UiPath.Application.Dto.Permissions
{
    /// <summary>
    /// The permissions of the signed-in user, by name.
    /// </summary>
    public class UserPermissionsCollection
    {
        public long UserId { get; set; }

        public List<string> Permissions { get; set; }
    }
}
