/*
 * An organization unit reduced to its Id and display name.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Application.Dto.OrganizationUnits
{
    public class OrganizationUnitDto : EntityDto<long>
    {
        /// <summary>
        /// Validation rejects a null or empty name and one longer than 128 characters.
        /// </summary>
        [Required]
        [StringLength(128)]
        public string DisplayName { get; set; }
    }
}
