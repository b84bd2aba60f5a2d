/*
 * Carries a robot's license key, machine, name, user credentials, type, environments and execution
 * settings, with validation attributes. The license key, password and environment objects are
 * hidden from JSON. Environments are exposed instead as a comma-joined name string. Custom
 * validation requires a username whenever a password is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Abp.Application.Services.Dto;
using Abp.Runtime.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UiPath.Core.Enums;
using UiPath.Core.Settings;
using UiPath.Application.Resources;

namespace UiPath.Application.Dto
{
    public class RobotDto : EntityDto<long>, ICustomValidate
    {
        /// <summary>
        /// Required and limited to 255 characters, yet never written to or read from JSON, so it is
        /// filled through mapping or binding rather than serialization.
        /// </summary>
        [Required]
        [StringLength(255)]
        [JsonIgnore]
        [Display(Name = "License Key")]
        public string LicenseKey { get; set; }

        [StringLength(50)]
        [Required]
        [MaxLength(50)]
        [Display(Name = "Machine Name")]
        public string MachineName { get; set; }

        [Required]
        [StringLength(19)]
        [Display(Name = "Robot Name")]
        public string Name { get; set; }

        [StringLength(100)]
        [Display(Name = "User Name")]
        public string Username { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        [Required]
        [JsonConverter(typeof(StringEnumConverter))]
        public RobotType Type { get; set; }

        [StringLength(100)]
        [Display(Name = "Password")]
        [JsonIgnore]
        public string Password { get; set; }

        [JsonIgnore]
        public IEnumerable<EnvironmentDto> Environments { get; set; }

        /// <summary>
        /// Joins the environment names with commas, for example "Dev,Prod". It gives an empty
        /// string when Environments is null, and its empty setter drops incoming values.
        /// </summary>
        [Display(Name = "Environments")]
        public string RobotEnvironments
        {
            get { return Environments == null ? string.Empty : string.Join(",", Environments.Select(env => env.Name)); }
            set { }
        }

        public ExecutionSettingsValues ExecutionSettings { get; set; }

        /// <summary>
        /// A password alone fails validation. A username with no password passes.
        /// </summary>
        public void AddValidationErrors(CustomValidationContext context)
        {
            if (string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
            {
                context.Results.Add(new ValidationResult(Messages.UsernameRequiredIfPassSet));
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
