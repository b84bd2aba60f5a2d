/*
 * Makes sure a tenant has an organization unit. When it creates one, it links the default user to
 * it. Only when the unit is new does it add the user link. That link is left unsaved for the
 * caller to store.
 */
using Abp.Authorization.Users;
using Abp.Organizations;
using System.Linq;
using UiPath.EntityFramework;

namespace UiPath.Migrations.SeedData
{
    public class DefaultOrganizationUnitCreator
    {
        private readonly UiPathDbContext _context;
        private readonly int _tenantId;
        private readonly long _defaultUserId;
        /// <summary>
        /// These are the display name and code used for a newly created unit.
        /// </summary>
        private readonly string _defaultOrganizationUnitName = "Default";
        private readonly string _defaultCode = "00001";

        public DefaultOrganizationUnitCreator(UiPathDbContext context, int tenantId, long defaultUserId)
        {
            _context = context;
            _tenantId = tenantId;
            _defaultUserId = defaultUserId;
        }

        public void Create()
        {
            // Any unit of this tenant counts as existing, whatever its name. A tenant that already
            // has one gets neither a new unit nor a user link.
            var defaultOu = _context.OrganizationUnits.FirstOrDefault(ou => ou.TenantId == _tenantId);

            if (defaultOu == null)
            {
                defaultOu = new OrganizationUnit()
                {
                    DisplayName = _defaultOrganizationUnitName,
                    TenantId = _tenantId,
                    Code = _defaultCode,
                };
                _context.OrganizationUnits.Add(defaultOu);
                // Saving here makes the database assign the unit's Id, which the link needs.
                _context.SaveChanges();
                AssociateToDefaultUser(defaultOu.Id);
            }
        }

        /// <summary>
        /// The link is added only if this user and unit pair is missing. It is not saved here, so
        /// it relies on a later SaveChanges by the caller.
        /// </summary>
        private void AssociateToDefaultUser(long organizationUnitId)
        {
            UserOrganizationUnit userOu = _context
                .UserOrganizationUnits
                .FirstOrDefault(uou => uou.OrganizationUnitId == organizationUnitId && uou.UserId == _defaultUserId);

            if (userOu == null)
            {
                userOu = new UserOrganizationUnit(_tenantId, _defaultUserId, organizationUnitId);
                _context.UserOrganizationUnits.Add(userOu);
            }
        }
    }
}
