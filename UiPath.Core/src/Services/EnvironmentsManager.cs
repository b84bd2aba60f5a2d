/*
 * Maintains an environment's Robots collection. Adding or removing a single robot both call
 * SetRobotsToEnvironment with a one-element list. That method loads the environment with its
 * robots, appends robots not already present, drops the ones named for removal, and saves once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;

namespace UiPath.Core.Services
{
    /// <summary>
    /// Environments and the robots they group.
    /// </summary>
    public class EnvironmentsManager : EntityManager<UiEnvironment>
    {
        private readonly IUiPathRepository<UiRobot> _robotsRepository;

        public EnvironmentsManager(IUiPathRepository<UiEnvironment> repository, IUiPathRepository<UiRobot> robotsRepository)
            : base(repository)
        {
            _robotsRepository = robotsRepository;
        }

        public Task AddRobotToEnvironment(long environmentId, long robotId)
        {
            return SetRobotsToEnvironment(environmentId, new[] { robotId }, new long[0]);
        }

        public Task RemoveRobotFromEnvironment(long environmentId, long robotId)
        {
            return SetRobotsToEnvironment(environmentId, new long[0], new[] { robotId });
        }

        /// <summary>
        /// Adds the robots not yet in the environment and removes the others named.
        /// </summary>
        public async Task SetRobotsToEnvironment(long environmentId, IEnumerable<long> addedRobotIds, IEnumerable<long> removedRobotIds)
        {
            // The environment is loaded with Robots included and the no-tracking flag false, so
            // the edits to the collection go through UpdateAsync.
            var environment = await Repository.GetAsync(environmentId, new[] { nameof(UiEnvironment.Robots) }, false);
            environment.Robots = environment.Robots ?? new List<UiRobot>();
            // A null list counts as empty, and ids already in the environment are skipped.
            var added = (addedRobotIds ?? Enumerable.Empty<long>()).Where(id => environment.Robots.All(r => r.Id != id)).ToList();
            foreach (var robotId in added)
            {
                // Each added robot is fetched on its own, tracked, by id.
                environment.Robots.Add(await _robotsRepository.GetAsync(robotId, null, false));
            }

            var removed = (removedRobotIds ?? Enumerable.Empty<long>()).ToList();
            // ToList copies the matches so that Remove does not change the sequence being
            // enumerated. An id present in both lists is added first and then removed.
            foreach (var robot in environment.Robots.Where(r => removed.Contains(r.Id)).ToList())
            {
                environment.Robots.Remove(robot);
            }

            await Repository.UpdateAsync(environment);
        }
    }
}
