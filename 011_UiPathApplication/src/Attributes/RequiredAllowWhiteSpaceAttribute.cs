using System.ComponentModel.DataAnnotations;

namespace UiPath.Application.Attributes
{
    /// <summary>
    /// Same logic with <see cref="RequiredAttribute" /> but accept whitespaces as valid string
    /// </summary>
    public class RequiredAllowWhiteSpaceAttribute : ValidationAttribute
    {
        /// <inheritdoc />
        public override bool IsValid(object value)
        {
            // Null fails and an empty ToString() result fails; "  " passes because only null and
            // empty are rejected.
            return !string.IsNullOrEmpty(value?.ToString());
        }
    }
}
