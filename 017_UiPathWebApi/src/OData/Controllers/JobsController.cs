/*
 * Exposes jobs over OData with paged and single reads, a start action and a stop action keyed by
 * job id. The start action checks its StartProcessDto before asking the jobs service to create
 * jobs. Start and stop read their input from OData action parameters and answer 400 when the
 * expected key is absent. Plain Put and Post are routed here but always answer Method Not Allowed,
 * so StartJobs is the only action in this controller that creates jobs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.Dto;
using UiPath.Application.Interfaces;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;
using UiPath.WebApi.Properties;
using UiPath.Core.Enums;

namespace UiPath.WebApi.OData.Controllers
{
    [RequireOrganizationUnit]
    public class JobsController : BaseODataController
    {
        private readonly IJobsService _jobsService;

        public JobsController(IJobsService jobsService)
        {
            _jobsService = jobsService;
        }

        [UiPathApiAuthorize("Jobs.View")]
        [ResponseType(typeof(PageResult<JobDto>))]
        public PageResult<JobDto> GetJobs(ODataQueryOptions<JobDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);

            var queryResult = _jobsService.FindAll(new UIODataQueryOptions<JobDto, long>(queryOptions));
            PreserveOdataExpandMembers(queryOptions, queryResult.Data);

            return queryResult.ToPageResult();
        }

        [UiPathApiAuthorize("Jobs.View")]
        [ResponseType(typeof(JobDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key, ODataQueryOptions<JobDto> queryOptions)
        {
            EnsureValidQuery(queryOptions);
            var dto = await _jobsService.GetInstanceAsync(key);

            queryOptions.ApplyTo(dto, new ODataQuerySettings());

            return Ok(dto);
        }

        [HttpPost]
        [UiPathApiAuthorize("Jobs.Create")]        
        [ResponseType(typeof(IEnumerable<JobDto>))]
        [UiAudit(Component = AuditComponent.Jobs, Action = AuditAction.Execute)]
        public async Task<IHttpActionResult> StartJobs(
            ODataActionParameters startJobParameters)
        {
            // A null body or a missing startInfo key answers 400 before the cast below is reached.
            if(startJobParameters == null || !startJobParameters.ContainsKey("startInfo"))
            {
                return BadRequest();
            }

            StartProcessDto startInfo = (StartProcessDto)startJobParameters["startInfo"];

            //recommended robots are only checked if n of robots and robot ids are not specified
            if (startInfo.NoOfRobots == 0)
            {
                // Robots must be given by count or by ids unless the strategy is ModernJobsCount.
                // NoOfRobots 0 with RobotIds null or empty and any other strategy gives 400. The
                // same input with ModernJobsCount moves on to the release key check.
                if(startInfo.RobotIds == null || startInfo.RobotIds!= null && startInfo.RobotIds.Count() == 0)
                {
                    if(startInfo.Strategy!= StartStrategies.ModernJobsCount)
                    {
                        return BadRequest(Resources.InvalidData);
                    }
                }
            }

            // A release key is needed in every case, even when the robot checks above passed.
            if(string.IsNullOrEmpty(startInfo.ReleaseKey))
            {
                return BadRequest(Resources.InvalidData);
            }

            var jobs = await _jobsService.CreateJobsAsync(startInfo);
            

            // The action answers 201 with the created job list as the body, rather than pointing
            // to a single created entity.
            return Content(HttpStatusCode.Created, jobs);
        }

        [HttpPost]
        [UiPathApiAuthorize("Jobs.Edit")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Jobs, Action = AuditAction.Stop)]
        public async Task<IHttpActionResult> StopJob(
            [FromODataUri] long key,
            ODataActionParameters stopJobParameters)
        {
            // This is the same guard as in StartJobs: without a strategy key, no stop is
            // attempted.
            if(stopJobParameters == null || !stopJobParameters.ContainsKey("strategy"))
            {
                return BadRequest();
            }

            var strategy = (StopStrategy) stopJobParameters["strategy"];

            await _jobsService.StopJobAsync(key, strategy);

            return Ok();
        }

        [HttpPut]
        [ResponseType(typeof(void))]
        public IHttpActionResult Put(
            [FromODataUri] long key,
            JobDto jobDto)
        {
            // The update is refused whatever the key or body.
            return MethodNotAllowed();
        }


        [HttpPost]
        [ResponseType(typeof(void))]
        public IHttpActionResult Post(JobDto jobDto)
        {
            return MethodNotAllowed();
        }        
    }
}
