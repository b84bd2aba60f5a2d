/*
 * Exposes process schedules over OData. Callers can list them with query options, read one
 * schedule or its robot ids, create, update and delete a schedule, and enable or disable several
 * schedules at once. Each action checks a Schedules permission through its attribute and hands the
 * work to the single injected IProcessSchedulesService. The controller keeps no state beyond that
 * service. Actions that change data also carry an audit attribute that names the component and the
 * action.
 */
using Abp.Domain.Uow;
using System;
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
using UiPath.Core.Enums;
using UiPath.Core.Model;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    /// <summary>
    /// Provides the API surface for performing operations on <see cref="ProcessScheduleDto"/>s
    /// </summary>
    [RequireOrganizationUnit]
    public class ProcessSchedulesController : BaseODataController
    {
        /// <summary>
        /// Process Schedule related operations
        /// </summary>
        private readonly IProcessSchedulesService _processSchedulesService;

        /// <summary> Constructor </summary>
        /// <param name="processSchedulesService">Process Schedule related operations</param>
        public ProcessSchedulesController(IProcessSchedulesService processSchedulesService)
        {
            // The service is the only dependency, and every action below goes through it.
            _processSchedulesService = processSchedulesService;
        }

        /// <summary>
        /// Get all Schedules
        /// </summary>
        /// <param name="queryOptions">OData query</param>
        [HttpGet, UiPathApiAuthorize("Schedules.View")]
        [ResponseType(typeof(PageResult<ProcessScheduleDto>))]
        public PageResult<ProcessScheduleDto> GetProcessSchedules(ODataQueryOptions<ProcessScheduleDto> queryOptions)
        {
            // The query is checked here, before it is wrapped and handed to the service, so the
            // service only ever sees a query that passed this check.
            EnsureValidQuery(queryOptions);

            // The long key type matches the long keys that Get, Put and Delete take from the URI.
            var queryResult = _processSchedulesService.FindAll(new UIODataQueryOptions<ProcessScheduleDto, long>(queryOptions));

            // This runs on the returned Data before the page is built, so it acts on the same
            // items the response will carry.
            PreserveOdataExpandMembers(queryOptions, queryResult.Data);
            return queryResult.ToPageResult();
        }

        /// <summary>
        /// Gets the details of a Schedule
        /// </summary>
        /// <param name="key">ProcessScheduleDto Id</param>
        [UiPathApiAuthorize("Schedules.View")]
        [ResponseType(typeof(ProcessScheduleDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] long key)
        {
            // The as cast yields null instead of throwing when the returned instance is not a
            // ProcessScheduleDto, and that null is what reaches Ok.
            var processScheduleDto = await _processSchedulesService.GetInstanceAsync(key) as ProcessScheduleDto;
            return Ok(processScheduleDto);
        }

        /// <summary>
        /// Get robot ids for a schedule
        /// </summary>
        [UiPathApiAuthorize("Schedules.View")]
        [ResponseType(typeof(List<long>))]
        public async Task<IHttpActionResult> GetRobotIdsForSchedule([FromODataUri] long key)
        {
            // The ids come back from the service as they are, with no filtering or paging at this
            // level.
            var robots = await _processSchedulesService.GetRobotIdsForSchedule(key);

            return Ok(robots);
        }

        /// <summary>
        /// Creates a new schedule
        /// </summary>
        /// <param name="model">ProcessScheduleDto information</param>
        [HttpPost, UiPathApiAuthorize("Schedules.Create"), ValidateModel]
        [ResponseType(typeof(ProcessScheduleDto))]
        [UiAudit(Component = AuditComponent.ProcessSchedules, Action = AuditAction.Added)]
        public async Task<IHttpActionResult> Post(ProcessScheduleDto model)
        {
            // The model is replaced by what the service returns, so Created reports the stored
            // schedule rather than the posted input.
            model = await _processSchedulesService.CreateAsync(model);

            return Created(model);
        }

        /// <summary>
        /// Updates a schedule
        /// </summary>
        /// <param name="key">ProcessScheduleDto id</param>
        /// <param name="model">ProcessScheduleDto information</param>
        [UiPathApiAuthorize("Schedules.Edit"), ValidateModel]
        [ResponseType(typeof(ProcessScheduleDto))]
        [UiAudit(Component = AuditComponent.ProcessSchedules, Action = AuditAction.Updated,
            PersistWithoutChanges = true)]
        public async Task<IHttpActionResult> Put([FromODataUri] long key, ProcessScheduleDto model)
        {
            await _processSchedulesService.UpdateAsync(model);

            // This returns the same model object that was handed to UpdateAsync, not a copy
            // reloaded afterwards.
            return Updated<ProcessScheduleDto>(model);
        }

        /// <summary>
        /// Sets a schedule as enabled/disabled
        /// </summary>
        [HttpPost, UiPathApiAuthorize("Schedules.Edit"), ValidateModel]
        [UnitOfWork(false)]
        [ResponseType(typeof(bool))]
        [UiAudit(Component = AuditComponent.ProcessSchedules, Action = AuditAction.SettingSchedulesEnabled)]
        public async Task<IHttpActionResult> SetEnabled(ODataActionParameters setEnabledParameters)
        {
            // The indexer throws if "enabled" is absent, and unboxing throws if the value is null
            // or not a bool.
            var enabled = (bool)setEnabledParameters["enabled"];
            // ToArray takes the ids once, so for enabled false and ids 3 and 7 the service
            // receives the array [3, 7] and false.
            var scheduleIds = ((IEnumerable<long>)setEnabledParameters["scheduleIds"]).ToArray();
            // UnitOfWork(false) turns off ABP's automatic unit of work for this action, so no
            // request-wide unit of work wraps this call.
            var result = await _processSchedulesService.SetEnabledAsync(scheduleIds, enabled);
            // The service result is returned as is, and the ResponseType attribute declares it as
            // a bool.
            return Ok(result);
        }

        /// <summary>
        /// Deletes a schedule
        /// </summary>
        /// <param name="key">ProcessScheduleDto id</param>
        [UiPathApiAuthorize("Schedules.Delete")]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.ProcessSchedules, Action = AuditAction.Deleted)]
        public async Task<IHttpActionResult> Delete([FromODataUri] long key)
        {
            await _processSchedulesService.DeleteAsync(key);
            // A successful delete answers 204 No Content with an empty body.
            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
