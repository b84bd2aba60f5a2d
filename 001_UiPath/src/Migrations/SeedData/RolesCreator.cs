/*
 * Creates the "Robot" and "Administrator" roles for a tenant, or for the host when the tenant is
 * null. It then adds role permission rows, using reflection over the permission types. Each group
 * property of PermissionsList becomes a group permission. It is granted when the role's entry in
 * ApplicationPermissions has a non-null value for that group. For a granted group, each true bool
 * property becomes a child permission named "Group.Type". Roles are saved at once, but permissions
 * are only added. Saving them is up to the caller's later SaveChanges.
 */
using UiPath.EntityFramework;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UiPath.Core.Services.Authorization;
using Abp.Authorization;
using UiPath.Core.Model.Authorization.Roles;
using Abp.Authorization.Roles;

namespace UiPath.Migrations.SeedData
{
    public class RolesCreator
    {
        /// <summary>
        /// Each name must match a property of ApplicationPermissions, because it is looked up by
        /// reflection.
        /// </summary>
        private static List<string> roleNames = new List<string> { "Robot", "Administrator" };
        private readonly UiPathDbContext _context;
        private readonly int? _tenantId;

        public RolesCreator(UiPathDbContext context, int? tenantId)
        {
            _context = context;
            _tenantId = tenantId;
        }

        public void CreateDefaultRoles()
        {
            // Group names come from PermissionsList properties, and permission type names come
            // from PermissionTypes properties.
            List<string> permissionGroupNames = typeof(PermissionsList).GetProperties().Select(p => p.Name).ToList();
            List<string> permissionNames = typeof(PermissionTypes).GetProperties().Select(p => p.Name).ToList();
            ApplicationPermissions allPermissions = new ApplicationPermissions();

            foreach (string roleName in roleNames)
            {
                int roleId = CreateRole(roleName);
                // The role name picks that role's group settings object from
                // ApplicationPermissions.
                object permissionGroup = allPermissions.GetType().GetProperty(roleName).GetValue(allPermissions, null);
             
                foreach (string groupName in permissionGroupNames)
                {
                    // for each permission group, check whether this group is part of role (granted)
                    if (PermissionExists(groupName, roleId))
                        continue;
                    // A null here means the role has nothing in this group. That gives a group row
                    // with IsGranted false and no child rows.
                    PermissionTypes groupPermissions = permissionGroup.GetType().GetProperty(groupName).GetValue(permissionGroup, null) as PermissionTypes;

                    // set granted if there are any permission types in this group
                    _context.Permissions.Add(new RolePermissionSetting
                    {
                        Name = groupName,
                        IsGranted = groupPermissions != null,
                        RoleId = roleId,
                        TenantId = _tenantId
                    });
                    if (groupPermissions == null)
                        continue;
                    // for each permission type in this group, check whether this type is part of role
                    foreach (string permissionName in permissionNames)
                    {
                        // For a group G and a permission type T, the child name is "G.T".
                        if (PermissionExists(string.Format("{0}.{1}", groupName, permissionName), roleId))
                            continue;

                        // set granted if this permission type is granted and a property inside groupPermissions
                        if (groupPermissions.GetType().GetProperty(permissionName).GetValue(groupPermissions, null) as bool? ?? false)
                        {
                            _context.Permissions.Add(new RolePermissionSetting
                            {
                                Name =
                                    string.Format("{0}.{1}", groupName,
                                        permissionName), //create a string concatenation representative of that permission type in Abp.
                                IsGranted = true,
                                RoleId = roleId,
                                TenantId = _tenantId
                            });
                        }
                    }
                }
            }
        }

        private int CreateRole(string name)
        {
            // Soft-deleted roles are ignored, so a deleted role of the same name gets a new role
            // alongside it.
            var role = _context.Roles.FirstOrDefault(r => r.Name == name && !r.IsDeleted && r.TenantId == _tenantId);
            if (role != null)
                return role.Id;

            var newRole = new UiRole(_tenantId, name, name);
            // mark default roles as static ones, so that they can't be deleted
            if (name == "Administrator" || name == "Robot")
                newRole.IsStatic = true;
            _context.Roles.Add(newRole);
            // The role is saved at once so its Id can be used in the permission rows.
            _context.SaveChanges();
            return newRole.Id;
        }

        /// <summary>
        /// Name and tenant are filtered in the database, and the RoleId check runs in memory after
        /// ToList, because only RolePermissionSetting has a RoleId. It only sees saved rows, not
        /// the ones added earlier in the same run.
        /// </summary>
        private bool PermissionExists(string name, int roleId) => _context.Permissions
            .Where(p => p.Name == name &&
                        p.TenantId == _tenantId)
            .ToList()
            .Any(p => p is RolePermissionSetting permissionSetting && permissionSetting.RoleId == roleId);
    }
}
