using System;
using Abp.Authorization.Users;
using Abp.Timing;
using Microsoft.AspNet.Identity;

namespace UiPath.Core.Model.Users
{
    public class UiUser : AbpUser<UiUser>
    {
        /// <summary>A new user's password is set as the user is made.</summary>
        public DateTime LastPasswordChangeDate { get; set; } = Clock.Now;

        /// <summary>
        /// A person, or the account a robot works under.
        /// </summary>
        public UiPath.Core.Enums.UserType Type { get; set; }

        /// <summary>
        /// The user name of a robot's account: the robot's name with ".robotAccount".
        /// </summary>
        public static string CreateRobotUsername(string robotName) => robotName + ".robotAccount";

        /// <summary>
        /// The "admin" user of a new tenant, with the password hashed. An empty name or surname
        /// becomes "admin".
        /// </summary>
        public static UiUser CreateTenantAdminUser(int tenantId, string emailAddress, string password, string name, string surname)
        {
            return new UiUser
            {
                TenantId = tenantId,
                UserName = AdminUserName,
                Name = string.IsNullOrEmpty(name) ? AdminUserName : name,
                Surname = string.IsNullOrEmpty(surname) ? AdminUserName : surname,
                EmailAddress = emailAddress,
                IsEmailConfirmed = true,
                Password = new PasswordHasher().HashPassword(password),
                LastPasswordChangeDate = Clock.Now
            };
        }
    }
}
