/*
 * Carries a tenant's name, initial administrator details and activity state, with length and
 * format limits checked by data-annotation validation.
 */
using System;
using Abp.Application.Services.Dto;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Application.MultiTenancy.Dto
{
    public class TenantDto : EntityDto
    {
        /// <summary>
        /// The pattern requires a leading letter followed by at least one more allowed character,
        /// so a valid name is 2 to 64 characters long.
        /// </summary>
        [StringLength(64)]
        [RegularExpression(@"^[\p{L}][\p{L}0-9-_]+$")]
        public string Name { get; set; }

        [StringLength(256)]
        public string AdminEmailAddress { get; set; }

        [StringLength(32)]
        public string AdminName { get; set; }

        [StringLength(32)]
        public string AdminSurname { get; set; }

        /// <summary>
        /// JsonIgnore keeps the password out of JSON written or read by Newtonsoft.Json.
        /// </summary>
        [JsonIgnore]
        [StringLength(32)]
        public string AdminPassword { get; set; }

        public DateTime? LastLoginTime { get; set; }
        public bool IsActive { get; set; }
    }
}
