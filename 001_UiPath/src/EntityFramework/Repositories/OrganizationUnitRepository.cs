/*
 * Adds to the organization unit repository a check for whether any record still belongs to a given
 * unit.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.EntityFramework;
using Abp.Organizations;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces.Repositories;

namespace UiPath.EntityFramework.Repositories
{
	public class OrganizationUnitRepository : UiPathRepositoryBase<OrganizationUnit>, IOrganizationUnitsRepository
	{
		public OrganizationUnitRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) 
			: base(dbContextProvider)
		{
		}

		public async Task<bool> HasDependentEntitiesAsync(long organizationUnitId)
		{
			// The scope set here is disposed when the block ends, so the unit id applies only to
			// the query inside it.
			using (Context.CurrentUnitOfWorkProvider.Current.SetOrganizationUnitId(organizationUnitId))
			{
				// Each of the thirteen sets contributes at most one id, and Entity Framework turns
				// the Concat chain into one UNION ALL query. AnyAsync returns false only when
				// every set is empty.
				return await Context.Assets.Take(1).Select(a => a.Id)
					.Concat(Context.Jobs.Take(1).Select(j => j.Id))
					.Concat(Context.RobotLogs.Take(1).Select(l => l.Id))
					.Concat(Context.ProcessSchedules.Take(1).Select(ps => ps.Id))
					.Concat(Context.QueueDefinitions.Take(1).Select(qd => qd.Id))
					.Concat(Context.QueueProcessingRecords.Take(1).Select(qpr => qpr.Id))
					.Concat(Context.QueueItems.Take(1).Select(qi => qi.Id))
					.Concat(Context.QueueItemComments.Take(1).Select(c => c.Id))
					.Concat(Context.QueueItemEvents.Take(1).Select(e => e.Id))
					.Concat(Context.Environments.Take(1).Select(e => e.Id))
					.Concat(Context.Releases.Take(1).Select(r => r.Id))
					.Concat(Context.Robots.Take(1).Select(r => r.Id))
					.Concat(Context.Sessions.Take(1).Select(s => s.Id))
					.AnyAsync();
			}
		}
	}
}
