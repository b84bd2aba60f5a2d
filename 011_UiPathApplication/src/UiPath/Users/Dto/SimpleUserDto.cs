/*
 * Holds a user's identity, login details, organization units and type, with validation limits on
 * the text fields; UserDto adds the role list on top.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Core.Enums;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Core.Users.Dto
{
    /// <summary>
    /// A user without its roles, for lists and references.
    /// </summary>
    public class SimpleUserDto : EntityDto<long>
    {
        /// <summary>
        /// Name and Surname are capped at 32 characters; UserName is required within 32; Domain and
        /// EmailAddress allow 256; Password allows 100.
        /// </summary>
        [StringLength(32)]
        public string Name { get; set; }

        [StringLength(32)]
        public string Surname { get; set; }

        [Required]
        [StringLength(32)]
        public string UserName { get; set; }

        [StringLength(256)]
        public string Domain { get; set; }

        [StringLength(256)]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Has no length rule and is set separately from Name and Surname; nothing here joins them.
        /// </summary>
        public string FullName { get; set; }

        [StringLength(100)]
        public string Password { get; set; }

        public bool IsActive { get; set; }

        public DateTime? LastLoginTime { get; set; }

        public DateTime CreationTime { get; set; }

        public IEnumerable<string> LoginProviders { get; set; }

        /// <summary>
        /// A plain list of strings, separate from the UserRoles list that UserDto adds; neither is
        /// kept in step with the other here.
        /// </summary>
        public IEnumerable<string> RolesList { get; set; }

        public IEnumerable<OrganizationUnitDto> OrganizationUnits { get; set; }

        public UserType Type { get; set; }

        public string TenancyName { get; set; }
    }
}
