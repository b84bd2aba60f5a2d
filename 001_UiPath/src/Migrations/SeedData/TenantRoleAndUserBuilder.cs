/*
 * Seeds one tenant with an "Administrator" role, a "Robot" role and an "admin" user that holds the
 * Administrator role, and returns that user's id. Creating roles and creating the user are
 * separate steps, and each is skipped when its lookup finds an existing row, so running the
 * builder again returns the existing admin id.
 */
using System.Linq;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;
using UiPath.EntityFramework;

namespace UiPath.Migrations.SeedData
{
    public class TenantRoleAndUserBuilder
    {
        private readonly UiPathDbContext _context;
        private readonly int _tenantId;

        public TenantRoleAndUserBuilder(UiPathDbContext context, int tenantId)
        {
            _context = context;
            _tenantId = tenantId;
        }

        public long Create()
        {
            return CreateRolesAndUsers();
        }

        private long CreateRolesAndUsers()
        {
            // Admin role for tenant
            var adminRole = _context.Roles.FirstOrDefault(r => r.TenantId == _tenantId && r.Name == "Administrator");
            if (adminRole == null)
            {
                // The Robot role is created only together with a missing Administrator role; it is
                // not looked up on its own.
                adminRole = _context.Roles.Add(new UiRole(_tenantId, "Administrator", "Administrator") { IsStatic = true });
                _context.Roles.Add(new UiRole(_tenantId, "Robot", "Robot") { IsStatic = true });
                _context.SaveChanges();
            }

            // Admin user for tenant
            var adminUser = _context.Users.FirstOrDefault(u => u.TenantId == _tenantId && u.UserName == "admin");
            if (adminUser == null)
            {
                adminUser = UiUser.CreateTenantAdminUser(_tenantId, "admin@defaulttenant.com", "890iop", "", "");
                _context.Users.Add(adminUser);
                // This save has to happen before the role link is made, because it is what fills
                // adminUser.Id. adminRole.Id is likewise filled by the earlier save or comes from
                // the existing row.
                _context.SaveChanges();

                // Assign Admin role to admin user
                _context.UserRoles.Add(new Abp.Authorization.Users.UserRole(_tenantId, adminUser.Id, adminRole.Id));
                _context.SaveChanges();
            }

            // Returns the id of the new or existing admin user. On a later run the user is not
            // re-linked to the role.
            return adminUser.Id;
        }
    }
}
