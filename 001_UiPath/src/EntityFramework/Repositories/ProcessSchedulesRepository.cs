using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.EntityFramework;
using UiPath.Core.Model;

namespace UiPath.EntityFramework.Repositories
{
	/// <summary>
	/// Process schedules repository, wanted to add option to perform <see cref="Include(string)"/> method
	/// for navigation properties, so created this custom repository, we can add additional functionality to other entities as well
	/// </summary>
	public class ProcessSchedulesRepository : UiPathRepositoryBase<UiProcessSchedule>
	{
		public ProcessSchedulesRepository(IDbContextProvider<UiPathDbContext> dbContextProvider)
			: base(dbContextProvider)
		{
		}

		/// <summary>
		/// Robots are attached as existing rows so that saving the schedule links them instead of
		/// inserting new robots; an empty or null list skips this.
		/// </summary>
		public override UiProcessSchedule Insert(UiProcessSchedule entity)
		{
			// attach executor robots
			if (entity.ExecutorRobots != null && entity.ExecutorRobots.Count > 0)
			{
				foreach (var executorRobot in entity.ExecutorRobots)
				{
					Context.Robots.Attach(executorRobot);
				}
			}

			return base.Insert(entity);
		}

		public override async Task<UiProcessSchedule> InsertAsync(UiProcessSchedule entity)
		{
			// attach executor robots
			if (entity.ExecutorRobots != null && entity.ExecutorRobots.Count > 0)
			{
				foreach (var executorRobot in entity.ExecutorRobots)
				{
					Context.Robots.Attach(executorRobot);
				}
			}

			return await base.InsertAsync(entity);
		}

		/// <summary>
		/// The stored schedule is loaded with its robots so that the scalar values and the robot
		/// list can be applied to tracked instances; the returned object is the caller's, not the
		/// tracked one.
		/// </summary>
		public override UiProcessSchedule Update(UiProcessSchedule newSchedule)
		{
			var dbSchedule = Table
				.Include(nameof(UiProcessSchedule.ExecutorRobots))
				.FirstOrDefault(a => a.Id == newSchedule.Id);

			UpdatePrimitiveValues(newSchedule, dbSchedule);
			AddRemoveNavigationProperties(newSchedule, dbSchedule);

			return newSchedule;
		}

		public override async Task<UiProcessSchedule> UpdateAsync(UiProcessSchedule newSchedule)
		{
			var dbSchedule = await Table
				.Include(nameof(UiProcessSchedule.ExecutorRobots))
				.FirstOrDefaultAsync(a => a.Id == newSchedule.Id);

			UpdatePrimitiveValues(newSchedule, dbSchedule);
			AddRemoveNavigationProperties(newSchedule, dbSchedule);

			return newSchedule;
		}

		/// <summary>
		/// When no stored schedule has the id, nothing is copied.
		/// </summary>
		private void UpdatePrimitiveValues(UiProcessSchedule newSchedule, UiProcessSchedule dbSchedule)
		{
			if (dbSchedule != null)
			{
				Context.Entry(dbSchedule).CurrentValues.SetValues(newSchedule);
			}
		}

		/// <summary>
		/// Throws when no stored schedule has the id, because dbSchedule is then null, and also
		/// when the new schedule has no robot list.
		/// </summary>
		private void AddRemoveNavigationProperties(UiProcessSchedule newSchedule, UiProcessSchedule dbSchedule)
		{
			// to avoid EntityFramework's error - An entity object cannot be referenced by multiple instances of IEntityChangeTracker,
			// we need to retrieve robots with the same id's to add it to ExecutorRobots collection
			var newScheduleExecutorRobotsIds = newSchedule.ExecutorRobots.Select(r => r.Id).ToList();
			// Robots whose ids are missing from the database drop out silently, so the saved list
			// may be shorter than the one passed in.
			dbSchedule.ExecutorRobots = Context.Robots.Where(r => newScheduleExecutorRobotsIds.Contains(r.Id)).ToList();
		}
	}
}
