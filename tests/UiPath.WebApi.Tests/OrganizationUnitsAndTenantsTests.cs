/*
 * Creates an organization unit as the default tenant's admin and a tenant as the host admin. It
 * then reads the codes the server stored for them straight from its SQLite file: a new unit gets a
 * five-digit code, and the new tenant's own unit is coded 00001. Random suffixes keep names
 * distinct on the shared server.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace UiPath.WebApi.Tests
{
    [Collection(ServerCollection.Name)]
    public class OrganizationUnitsAndTenantsTests
    {
        private readonly ServerFixture _server;

        public OrganizationUnitsAndTenantsTests(ServerFixture server) { _server = server; }

        [Fact]
        public async Task UnitsAndTenantsWithTheirDefaultUnitAreCreated()
        {
            var name = "Finance" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (status, unit) = await _server.PostAsync("odata/OrganizationUnits", new { DisplayName = name }, await _server.LogInAsync());
            // The body is passed as the failure message, so a wrong status shows the server's
            // answer.
            Assert.True(status == HttpStatusCode.Created, unit.ToString());
            Assert.Matches(@"^\d{5}$", (string)_server.QueryData("uipath.db", "SELECT Code FROM OrganizationUnits WHERE Id = @p", (long)unit["Id"]));

            var tenancy = "Acme" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var (tenantStatus, tenant) = await _server.PostAsync("odata/Tenants",
                new { Name = tenancy, AdminEmailAddress = "admin@example.com", AdminPassword = "123qwe!A", IsActive = true },
                await _server.LogInAsync(tenancyName: null, password: "3edcVFR$"));
            Assert.True(tenantStatus == HttpStatusCode.Created, tenant.ToString());
            Assert.Equal("00001", _server.QueryData("uipath.db", "SELECT Code FROM OrganizationUnits WHERE TenantId = @p", (long)tenant["Id"]));
        }
    }
}
