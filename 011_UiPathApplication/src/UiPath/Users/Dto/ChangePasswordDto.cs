/*
 * A password change request; validation rejects it unless both the current and the new password
 * are non-empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Core.Users.Dto
{
    public class ChangePasswordDto
    {
        [Required]
        public string CurrentPassword { get; set; }

        [Required]
        public string NewPassword { get; set; }
    }
}
