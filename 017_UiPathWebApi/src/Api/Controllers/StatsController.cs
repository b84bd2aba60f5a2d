/*
 * Builds dashboard counters as title and count pairs. GetCountStats walks a table of four entity
 * services, built in the constructor, each paired with the permission needed to see its count. The
 * other two actions map key/value results from the sessions and jobs services into the same shape.
 * Job state keys are turned into enum names on the way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Abp.Authorization;
using UiPath.Application.Interfaces;
using UiPath.Core.Enums;
using UiPath.WebApi.Api.Models.Stats;
using UiPath.WebApi.Authorization;

namespace UiPath.WebApi.Api.Controllers
{
    public class StatsController : UiApiController
    {
        private readonly ISessionsService _sessionsService;
        private readonly IJobsService _jobsService;
        private readonly IPermissionChecker _permissionChecker;

        /// <summary>
        /// Maps each title to its permission and counting service; the key becomes the Title of the
        /// matching result row.
        /// </summary>
        private readonly Dictionary<string, CountService> _countStatsServices = new Dictionary<string, CountService>();
        
        public StatsController(ISessionsService sessionsService, IReleasesService releasesService, IProcessSchedulesService processSchedulesService, IAssetsService assetsService, IQueueDefinitionsService queueDefService, IJobsService jobsService, IPermissionChecker permissionChecker)
        {
            _countStatsServices.Add("Processes", new CountService{Permission = "Processes.View", Service = releasesService});
            _countStatsServices.Add("Assets", new CountService{Permission = "Assets.View", Service = assetsService});
            _countStatsServices.Add("Queues", new CountService{Permission = "Queues.View", Service = queueDefService});
            _countStatsServices.Add("Schedules", new CountService{Permission = "Schedules.View", Service = processSchedulesService});

            _sessionsService = sessionsService;
            _jobsService = jobsService;
            _permissionChecker = permissionChecker;
        }

        [HttpGet]
        [UiPathApiAuthorize]
        [ResponseType(typeof(List<CountStats>))]
        public async Task<IHttpActionResult> GetCountStats()
        {
            var result = new List<CountStats>();

            foreach (var entry in _countStatsServices)
            {
                // A count of -1 marks a counter the caller may not see, which keeps it distinct
                // from a real zero.
                var stats = new CountStats {Count = -1, Title = entry.Key};
                // Permission checks and counts are awaited one entry at a time, so a granted entry
                // costs one check plus one count query.
                if (await _permissionChecker.IsGrantedAsync(entry.Value.Permission))
                {
                    stats.Count = await entry.Value.Service.CountAsync();
                }
                result.Add(stats);
            }

            return Ok(result);
        }

        [HttpGet]
        [UiPathApiAuthorize(@"Robots.View")]
        [ResponseType(typeof(List<CountStats>))]
        public IHttpActionResult GetSessionsStats()
        {
            // Each entry of the sessions dictionary becomes one row, with the key as Title and the
            // value as Count.
            var result = _sessionsService.GetSessionsStats().Select(session => new CountStats { Count = session.Value, Title = session.Key }).ToList();

            return Ok(result);
        }


        [HttpGet]
        [UiPathApiAuthorize(@"Jobs.View")]
        [ResponseType(typeof(List<CountStats>))]
        public IHttpActionResult GetJobsStats()
        {
            var result = new List<CountStats>();

            var jobStats = _jobsService.GetJobsStats();
            foreach (var jobStat in jobStats)
            {
                result.Add(new CountStats
                           {
                               Count = jobStat.Value,
                               Title = System.Enum.GetName(typeof(JobState), jobStat.Key)
                });
            }

            return Ok(result);
        }
   }
}
