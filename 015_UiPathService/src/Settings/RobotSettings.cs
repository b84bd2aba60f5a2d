/*
 * Guards access to robot settings with Windows administrator checks. SettingRightsAttribute marks
 * RobotSettings properties with whether writing or reading them needs an administrator.
 * CheckSettingAdminRight finds the property by name through reflection, picks the flag for the
 * requested access and calls CheckAdminRights only when that flag is set. CheckAdminRights throws
 * UnauthorizedAccessException for callers who are not administrators.
 */
using System;
using System.Security.Principal;
using System.Reflection;
using System.Linq;
using System.Diagnostics;

using Microsoft.Win32;

using UiPath.Service.Properties;
using UiPath.Shared.Utilities;
using UiPath.Models;
using System.Security;

namespace UiPath.Service.Settings
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    class SettingRightsAttribute : Attribute
    {
        public SettingRightsAttribute(bool adminWrite, bool adminRead)
        {
            AdminWrite = adminWrite;
            AdminRead = adminRead;
        }

        /// <summary>
        /// By default, writing needs an administrator and reading does not.
        /// </summary>
        public SettingRightsAttribute() : this(true, false)
        {
        }

        public bool AdminWrite { get; private set; }

        public bool AdminRead { get; private set; }
    }

    public class SettingRightsImpl
    {
        private static readonly Type settingRightsAttributeType = typeof(SettingRightsAttribute);

        public static void CheckAdminRights(WindowsIdentity callerIdentity)
        {
            if (!AppInstance.HasAdministratorRole(callerIdentity))
            {
                // A non-administrator is rejected only when this process runs in session 0; in any
                // other session the call passes.
                if (Process.GetCurrentProcess().SessionId == 0)
                {
                    throw new UnauthorizedAccessException(Resources.AdministratorRightsNeeded);
                }
            }
        }

        public static void CheckSettingAdminRight(SettingsName settingName, bool forWrite, WindowsIdentity callerIdentity)
        {
            // The match is on the property name against settingName.ToString(); a setting that has
            // no such property, or no attribute, needs no administrator.
            var prop = typeof(RobotSettings).GetProperties()
                .Where(field => (field.IsDefined(settingRightsAttributeType, false)) && (field.Name == settingName.ToString())).FirstOrDefault();

            if (prop == null)
            {
                return;
            }

            var setgRightsAttrib = prop.GetCustomAttribute(settingRightsAttributeType, false) as SettingRightsAttribute;

            if (setgRightsAttrib == null)
            {
                return;
            }

            // For example, with the default attribute and forWrite false, AdminRead is false, so
            // the method returns without checking the caller.
            if (!(forWrite ? setgRightsAttrib.AdminWrite : setgRightsAttrib.AdminRead))
            {
                return;
            }

            CheckAdminRights(callerIdentity);
        }
    }
}
