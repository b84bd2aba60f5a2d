using System.Collections.Generic;
using Abp.Localization.Sources;

namespace UiPath.Core.Localization
{
    /// <summary>
    /// The server's texts ("UiPath", the source its services and controllers name). A key with no
    /// text here is shown as given.
    /// </summary>
    public static class UiPathLocalizationSource
    {
        public const string Name = "UiPath";

        public static ILocalizationSource Create() => new DictionaryBasedLocalizationSource(Name,
            new Dictionary<string, Dictionary<string, string>>
            {
                ["en"] = new Dictionary<string, string>
                {
                    ["LoginFailed"] = "Login failed!",
                    ["InvalidUserNameOrPassword"] = "Invalid user name or password",
                    ["ThereIsNoTenantDefinedWithName{0}"] = "There is no tenant defined with name {0}",
                    ["TenantIsNotActive"] = "Tenant {0} is not active.",
                    ["UserIsNotActiveAndCanNotLogin"] = "User {0} is not active and can not log in.",
                    ["LockedOut"] = "The user is locked out. Try again later."
                }
            });
    }
}
