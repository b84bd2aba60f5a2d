/*
 * Carries one setting's name, value and optional scope. The value is hidden from JSON, and the
 * SMTP password setting gets special handling.
 */
using System.ComponentModel.DataAnnotations;

using Abp.Application.Services.Dto;
using Abp.Configuration;
using UiPath.Core.Extensions;
using Newtonsoft.Json;

namespace UiPath.Application.Dto
{
    public class SettingsDto : EntityDto<string>
    {
		[Required]
        [MaxLength(128)]
		public string Name { get; set; }

        [JsonIgnore]
        public string Value { get; set; }

        public SettingScopes? Scope { get; set; }


        /// <summary>
        /// Protects Value with the Protect extension only for the SMTP password setting and only
        /// when Value is non-empty. Each call protects the current Value again, so it belongs on a
        /// plain value exactly once.
        /// </summary>
        public void EncryptSensitiveInformation()
        {
            if (!string.IsNullOrEmpty(Value))
            {
                if (Name == "Abp.Net.Mail.Smtp.Password")
                {
                    Value = Value.Protect();
                }
            }
        }

        /// <summary>
        /// True only for the SMTP password setting.
        /// </summary>
        public bool ShouldIgnoreValue()
        {
            return Name == "Abp.Net.Mail.Smtp.Password";
        }
    }
}
