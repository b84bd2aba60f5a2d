/*
 * Names a user and a permission; validation requires a UserId of at least 1 and a permission name.
 */
using System.ComponentModel.DataAnnotations;

namespace UiPath.Users.Dto
{
    public class ProhibitPermissionInput
    {
        [Range(1, long.MaxValue)]
        public int UserId { get; set; }

        [Required]
        public string PermissionName { get; set; }
    }
}
