/*
 * Two repositories, one for robot licenses and one for their log entries. Neither adds anything to
 * the shared repository base beyond the interface it implements, so every query and save runs
 * through UiPathRepositoryBase.
 */
using Abp.EntityFramework;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.License;

namespace UiPath.EntityFramework.Repositories
{
    public class RobotLicensesRepository : UiPathRepositoryBase<UiRobotLicense>, IRobotLicensesRepository
    {
        public RobotLicensesRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }
    }

    public class RobotLicenseLogsRepository : UiPathRepositoryBase<UiRobotLicenseLog>, IRobotLicenseLogsRepository
    {
        public RobotLicenseLogsRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }
    }
}
