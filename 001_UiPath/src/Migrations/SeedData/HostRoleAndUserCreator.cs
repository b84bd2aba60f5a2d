/*
 * Makes sure the host has an "Administrator" role and an "admin" user, matching host rows by a
 * null TenantId. A new role or user is saved at once. No user to role link is added here.
 */
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Microsoft.AspNet.Identity;
using System.Linq;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;
using UiPath.EntityFramework;

namespace UiPath.Migrations.SeedData
{
    /// <summary>
    /// In this class we create initial roles and users for host.
    /// </summary>
    public class HostRoleAndUserCreator
    {
        private readonly UiPathDbContext _context;

        public HostRoleAndUserCreator(UiPathDbContext context)
        {
            _context = context;
        }

        public void Create()
        {
            CreateHostRoleAndUsers();
        }

        private void CreateHostRoleAndUsers()
        {
            // "admin" Role for host
            var adminRoleForHost = _context.Roles.FirstOrDefault(r => r.TenantId == null && r.Name == "Administrator");
            if (adminRoleForHost == null)
            {
                // DbSet.Add returns the added entity, so the variable holds the tracked new role.
                // SaveChanges then gives it an Id.
                adminRoleForHost = _context.Roles.Add(new UiRole { Name = "Administrator", DisplayName = "Administrator", IsStatic = true });
                _context.SaveChanges();
            }

            // "admin" user for host

            var adminUserForHost = _context.Users.FirstOrDefault(u => u.TenantId == null && u.UserName == "admin");
            if (adminUserForHost == null)
            {
                // Only a hash from ASP.NET Identity's PasswordHasher is stored, never the plain
                // password.
                adminUserForHost = _context.Users.Add(
                    new UiUser()
                    {
                        UserName = "admin",
                        Name = "System",
                        Surname = "Administrator",
                        EmailAddress = "admin@aspnetboilerplate.com",
                        IsEmailConfirmed = true,
                        Password = new PasswordHasher().HashPassword("3edcVFR$")
                     });
                _context.SaveChanges();
            }
            else
            {
                // When the admin user already exists, the first UserRole row found for it is
                // removed. Any others stay. The removal is not saved here and relies on a later
                // SaveChanges.
                var adminUserRole = _context.UserRoles.FirstOrDefault(ur=> ur.UserId == adminUserForHost.Id);
                if(adminUserRole != null)
                {
                    _context.UserRoles.Remove(adminUserRole);
                }
            }
        }
    }
}
