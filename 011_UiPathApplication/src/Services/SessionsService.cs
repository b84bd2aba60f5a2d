/*
 * Exposes robot session records as DTOs. Create and get convert through ModelFactory and
 * SessionsManager. Listing applies the caller's query options to a projected query and normalizes
 * timestamps with Clock. Stats group sessions by state according to how recently they reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Timing;
using AutoMapper.QueryableExtensions;
using UiPath.Core.Enums;
using UiPath.Core.Model;
using UiPath.Core.Model.Query;
using UiPath.Core.Services;
using UiPath.Core.Services.Licenses;
using UiPath.Application.Interfaces;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;

namespace UiPath.Application.Services
{
    public class SessionsService : UiPathAppServiceBase, ISessionsService
    {
        private readonly SessionsManager _sessionsManager;
        private readonly LicenseManager _licenseManager;

        public SessionsService(SessionsManager sessionsManager, LicenseManager licenseManager)
        {
            _sessionsManager = sessionsManager;
            _licenseManager = licenseManager;
        }

        public async Task CreateAsync(SessionDto robotStatus)
        {
            var entity = ModelFactory.Parse(robotStatus);

            await _sessionsManager.CreateAsync(entity);
        }

        public async Task DeleteAsync(long id)
        {
            await _sessionsManager.DeleteAsync(id);
        }

        public QueryResult<SessionDto> FindAll(IQueryOptions<SessionDto, long> queryOptions)
        {
            // Robot.License is always added to the expanded properties, and Union drops the
            // duplicate if the caller already asked for it. This keeps the nested license
            // populated so it can be normalized below.
            var expandedProperty = string.Format("{0}.{1}", "Robot", "License");
            var expandedProperties = queryOptions.GetExpandProperties().Union(new[] { expandedProperty });

            var queryable = _sessionsManager
                .FindAll()
                .ProjectTo<SessionDto>(null, expandedProperties.ToArray());

            var list = queryOptions.GetList(queryable, true);
            var totalCount = queryOptions.GetCount(queryable);

            // Robot or its License may be absent, hence the null check; ReportingTime is
            // normalized for every session.
            list.ForEach(dto =>
            {
                if(dto.Robot?.License != null)
                {
                    dto.Robot.License.Timestamp = Clock.Normalize(dto.Robot.License.Timestamp);
                }
            
                dto.ReportingTime = Clock.Normalize(dto.ReportingTime);
            });

            return new QueryResult<SessionDto>(list, totalCount);
        }

        public async Task<SessionDto> GetInstanceAsync(long id)
        {
            return ModelFactory.CreateModelFor(await _sessionsManager.GetInstanceAsync(id));
        }

        public Dictionary<string, int> GetSessionsStats()
        {
            // A session is counted under its state only if it reported within the last two minutes
            // or is already marked NotResponding.
            var notRespondingLimit = Clock.Now.AddMinutes(-2);
            var totalSessions = _sessionsManager.FindAll().Count();
            var groupedSessions =
                _sessionsManager.FindAll()
                    .Where(s => s.ReportingTime > notRespondingLimit || s.State == RobotState.NotResponding)
                    .GroupBy(s => s.State);

            // All three known states start at zero so they appear even with no matching sessions;
            // a group with any other state adds its own key.
            var result = new Dictionary<string, int>
            {
                { Enum.GetName(typeof(RobotState), RobotState.Available), 0 },
                { Enum.GetName(typeof(RobotState), RobotState.Busy), 0 },
                { Enum.GetName(typeof(RobotState), RobotState.NotResponding), 0 }
            };

            foreach (var group in groupedSessions)
            {
                result[Enum.GetName(typeof(RobotState), group.Key)] = group.Count();
            }

            // The sum runs before the Unresponsive key is added, so it covers only the state
            // buckets. For example, 10 sessions with 3 Available, 2 Busy and 1 NotResponding give
            // Unresponsive 4.
            int totalUnresponsive = totalSessions - result.Sum(x => x.Value);
            result["Unresponsive"] = totalUnresponsive;

            return result;
        }
    }
}
