/*
 * Exposes tenants over OData to host-level callers only, because every action carries
 * UiPathApiAuthorizeHost. Listing, reading, creating, deleting and bulk activation are passed to
 * the injected ITenantService. Put is refused outright. Tenant keys are ints, so queries are
 * wrapped with an int key type. Create, delete and activation are audited under the Tenants
 * component.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using UiPath.Application.MultiTenancy;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Core.Enums;
using UiPath.WebApi.Attributes;
using UiPath.WebApi.Authorization;
using UiPath.WebApi.Extensions;
using UiPath.WebApi.Wrappers.Query;

namespace UiPath.WebApi.OData.Controllers
{
    /// <summary>
    /// System tenant-related operations
    /// </summary>
    public class TenantsController : BaseODataController
    {
        /// <summary>
        /// Tenants related operations
        /// </summary>
        private readonly ITenantService _tenantService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tenantService">Tenants related operations</param>
        public TenantsController(ITenantService tenantService)
        {
            // This service is the controller's only state, and every action except Put uses it.
            _tenantService = tenantService;
        }

        /// <summary>
        /// Get all tenants
        /// </summary>
        /// <param name="queryOptions">OData query</param>
        [UiPathApiAuthorizeHost]
        [ResponseType(typeof(PageResult<TenantDto>))]
        public PageResult<TenantDto> GetTenants(ODataQueryOptions<TenantDto> queryOptions)
        {
            // The query is checked before it reaches the service, as in the other listing actions.
            EnsureValidQuery(queryOptions);

            // The int key type matches the int keys taken by Get and Delete. Unlike the schedule
            // listing, the result goes straight to a page, with no expand-member step.
            var queryResult = _tenantService.GetTenants(new UIODataQueryOptions<TenantDto, int>(queryOptions));
            return queryResult.ToPageResult();
        }

        /// <summary>
        /// Gets the details of a tenant
        /// </summary>
        [UiPathApiAuthorizeHost]
        [HttpGet]
        [ResponseType(typeof(TenantDto))]
        public async Task<IHttpActionResult> Get([FromODataUri] int key)
        {
            // The tenant is passed to Ok exactly as GetByIdAsync returns it.
            var tenant = await _tenantService.GetByIdAsync(key);
            return Ok(tenant);
        }

        /// <summary>
        /// Creates a new tenant
        /// </summary>
        /// <param name="createTenantInput">Tenant basic information</param>
        [UiPathApiAuthorizeHost, HttpPost, ValidateModel]
        [ResponseType(typeof(TenantDto))]
        [UiAudit(Component = AuditComponent.Tenants, Action = AuditAction.Added)]
        public async Task<IHttpActionResult> Post(TenantDto createTenantInput)
        {
            // The false argument is passed through as a fixed value to RegisterTenantAsync.
            var tenant = await _tenantService.RegisterTenantAsync(createTenantInput, false);
            // Created reports the tenant returned by registration, not the posted input.
            return Created(tenant);
        }

        /// <summary>
        /// Updates an existing tenant
        /// </summary>
        /// <param name="key">Tenant id</param>
        /// <param name="createTenantInput">Tenant basic information</param>
        [HttpPut, UiPathApiAuthorizeHost]
        [ResponseType(typeof(TenantDto))]
        public IHttpActionResult Put([FromODataUri] int key, TenantDto createTenantInput)
        {
            // Every PUT gets 405 Method Not Allowed whatever the key or body, so tenant updates
            // are not possible through this route.
            return MethodNotAllowed();
        }

        /// <summary>
        /// Deletes a specified tenant
        /// </summary>
        /// <param name="key">Tenant id</param>
        [HttpDelete, UiPathApiAuthorizeHost]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Tenants, Action = AuditAction.Deleted)]
        public async Task<IHttpActionResult> Delete([FromODataUri] int key)
        {
            // The key goes straight to the service, and the controller makes no existence check
            // first.
            await _tenantService.DeleteAsync(key);
            return Deleted();
        }

        /// <summary>
        /// Activates/Deactivates tenants
        /// </summary>
        [HttpPost, ValidateModel, UiPathApiAuthorizeHost]
        [ResponseType(typeof(void))]
        [UiAudit(Component = AuditComponent.Tenants, Action = AuditAction.Updated)]
        public async Task<IHttpActionResult> SetActive(ODataActionParameters setActiveParameters)
        {
            // The indexer throws if "active" is missing, and unboxing throws if it is null or not
            // a bool.
            var active = (bool) setActiveParameters["active"];
            // The as cast gives null instead of throwing when "tenantIds" is not an
            // IEnumerable<int>, and that null is passed on to the service.
            var tenantIds = setActiveParameters["tenantIds"] as IEnumerable<int>;
            // For active true and ids 2 and 5, the service gets that sequence and true. The
            // sequence is handed over lazily, not copied into an array.
            await _tenantService.SetActiveAsync(tenantIds, active);

            // Success answers 200 with no body, which matches the void ResponseType.
            return Ok();
        }
    }
}
