/*
 * Login request body: an optional tenancy name, plus the user name or email and the password, both
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace UiPath.Api.Models
{
    public class LoginModel
    {
        public string TenancyName { get; set; }

        [Required]
        public string UsernameOrEmailAddress { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
