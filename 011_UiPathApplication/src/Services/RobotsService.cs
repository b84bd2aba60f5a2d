/*
 * Manages robot records: creating, updating and deleting a robot together with its session, stored
 * credential, license and a robot-type user account, plus lookups for login contexts, machine
 * names, connection data and license-key mappings. CreateAsync validates the license and robot,
 * saves the entity with a new GUID key, adds a Stopped session, stores the credential when one is
 * given, then creates a user whose external login carries that key. The robot key links that user,
 * the cached authentication ticket and the license release, so DeleteAsync reads it before
 * removing the dependent records. UpdateAsync reloads the stored robot to compare name, type and
 * username before deciding which side effects to run.
 */
namespace UiPath.Application.Services
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Web;
    using Abp.Application.Services.Dto;

    using Abp.Authorization.Users;
    using Abp.Runtime.Caching;
    using Abp.Timing;

    using AutoMapper;
    using AutoMapper.QueryableExtensions;

    using Core.Exceptions;
    using Core.Extensions;
    using Core.Helpers;
    using Core.Model;
    using Core.Model.Authorization.Roles;
    using Core.Model.Query;
    using Core.Model.Users;
    using Core.Services;
    using Core.Services.CredentialProviders;
    using Core.Services.Users;

    using Dto;
    using Dto.Factory;
    using Dto.Robots;
    using Interfaces;

    using Microsoft.Owin.Security;

    using Resources;

    using Users;

    public class RobotsService : UiPathAppServiceBase, IRobotsService
    {
        private readonly RobotsManager _robotsManager;
        private readonly SessionsManager _sessionsManager;
        private readonly IUserService _userService;
        private readonly UserManager _userManager;
        private readonly ILicenseService _licenseService;
        private readonly ICredentialsProvider _credentialsProvider;
        private readonly ICacheManager _cacheManager;
        private readonly JobsManager _jobsManager;

        /// <summary>
        /// Shown in Password instead of the real secret when a credential exists; an incoming
        /// password equal to this string counts as unchanged in ShouldUpdateCredential.
        /// </summary>
        private const string PasswordPlaceholder = "••••••••••••••••••••";

        public RobotsService(
            RobotsManager robotsManager, 
            SessionsManager sessionsManager, 
            ICacheManager cacheManager, 
            UserManager userManager,
            IUserService userService, 
            ILicenseService licenseService, 
            ICredentialsProvider credentialsProvider,
            JobsManager jobsManager)
        {
            _robotsManager = robotsManager;
            _sessionsManager = sessionsManager;
            _userManager = userManager;
            _userService = userService;
            _licenseService = licenseService;
            _credentialsProvider = credentialsProvider;
            _cacheManager = cacheManager;
            _jobsManager = jobsManager;
        }

        public QueryResult<RobotDto> FindAll(IQueryOptions<RobotDto, long> queryOptions, bool revealAdminInfo)
        {
            // Environments is always expanded and joined with the caller's expand properties;
            // Union drops a duplicate if the caller also asks for Environments.
            var queryable = _robotsManager.FindAll(navigationProperties: null, changeTracking: true).ProjectTo<RobotDto>(
                parameters: null,
                membersToExpand: new[] { nameof(RobotDto.Environments) }.Union(queryOptions.GetExpandProperties()).ToArray());

            // Items and count are both taken from the same projected query.
            var items = queryOptions.GetList(queryable);
            var count = queryOptions.GetCount(queryable);

            if (!revealAdminInfo)
            {
                // Only the items' LicenseKey values are replaced by their Mask(0.2) result; the
                // count stays as queried.
                items.ForEach(r => r.LicenseKey = r.LicenseKey.Mask(0.2));
            }

            return new QueryResult<RobotDto>(items, count);
        }

        public async Task<RobotDto> GetInstanceAsync(long id, bool maskKey)
        {
            // Loaded untracked and with no navigation properties expanded, since only a DTO is
            // built from it.
            var entity = await _robotsManager.GetInstanceAsync(id, expandProperties: new string[] { }, changeTracking: false);
            var robotDto = ModelFactory.CreateModelFor(entity, maskKey);

            // The vault is queried by robot id, username and machine name; only whether a
            // credential exists is reported, never the stored password.
            var hasCredential = await _credentialsProvider.HasCredentialAsync(
                new VaultParameters { Identifier = id, UserName = robotDto.Username, MachineName = robotDto.MachineName });

            robotDto.Password = hasCredential ? PasswordPlaceholder : string.Empty;

            return robotDto;
        }

        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            // This overload always asks for the masked key.
            return await GetInstanceAsync(id, true);
        }

        public async Task<RobotDto> CreateAsync(RobotDto robotDto)
        {
            // The robot's user is later added to this organization unit through .Value, so a
            // missing unit is rejected before anything is written.
            var organizationUnitId = AbpSession.GetOrganizationUnitId();
            if (!organizationUnitId.HasValue)
            {
                throw new BadRequestException(L(Messages.OrganizationUnitIsRequired));
            }

            // No old robot is passed, so registration and expiry are checked as well as the robot
            // limit.
            ValidateLicense(robotDto);
            ValidateRobot(robotDto);

            var robotEntity = ModelFactory.Parse(robotDto);
            // The fresh GUID key becomes the user's login provider key and is later used for the
            // ticket cache and license release.
            robotEntity.Key = Guid.NewGuid().ToString();
            robotEntity = await _robotsManager.CreateAsync(robotEntity);

            // Create session for new robot
            var session = new UiSession
            {
                Robot = robotEntity,
                RobotId = robotEntity.Id,
                State = Core.Enums.RobotState.Stopped,
                ReportingTime = Clock.Now
            };

            // Starting in Stopped state means ValidateRobotSession never sees a new robot as Busy.
            await _sessionsManager.CreateAsync(session);

            // Stored only when both username and password are non-whitespace; ValidateRobot
            // rejects just a null or empty username, so a whitespace username gets through
            // validation but no credential is written.
            if (!CredentialIsEmpty(robotDto.Username, robotDto.Password))
            {
                await _credentialsProvider.SetCredentialAsync(
                    new CredentialInputParameters
                    {
                        RobotId = robotEntity.Id,
                        UserName = robotDto.Username,
                        Password = robotDto.Password,
                    });
            }

            // The user name is derived from the robot name, and the login pairs the robot provider
            // with the robot key and current tenant.
            var user = new UiUser
                           {
                               UserName = UiUser.CreateRobotUsername(robotEntity.Name),
                               IsActive = true,
                               Roles = new List<UserRole>(),
                               Logins = new List<UserLogin>
                                            {
                                                new UserLogin
                                                    {
                                                        LoginProvider = Authorization.UiPathAuthorizationProvider.RobotProvider,
                                                        ProviderKey = robotEntity.Key,
                                                        TenantId = AbpSession.TenantId
                                                    }
                                            },
                               IsEmailConfirmed = true,
                               Type = Core.Enums.UserType.Robot
                           };

            CheckErrors(await _userManager.CreateAsync(user));
            // Assigns the Robot role.
            await UserManager.SetRoles(user, new[] { "Robot" });
            await _userManager.AddToOrganizationUnitAsync(user.Id, organizationUnitId.Value);

            // Passes false where GetInstanceAsync passes its maskKey flag.
            return ModelFactory.CreateModelFor(robotEntity, false);
        }

        public async Task UpdateAsync(RobotDto robotDto)
        {
            // Untracked copy of the stored robot; its DTO supplies the old name, type and username
            // for the comparisons below.
            var dbRobotPoco = await _robotsManager.GetInstanceAsync(robotDto.Id, changeTracking: false);
            var dbRobotDto = ModelFactory.CreateModelFor(dbRobotPoco, true);

            // With an old robot given, ValidateLicense skips the registration and expiry checks
            // and only weighs the robot limit between old and new.
            ValidateLicense(robotDto, dbRobotDto);
            ValidateRobot(robotDto);

            // Compared before Parse merges the DTO into the stored entity.
            var updateUser = robotDto.Name != dbRobotDto.Name;

            // Merges the incoming DTO into the loaded entity; robotPoco.Key is read below to find
            // the user.
            var robotPoco = ModelFactory.Parse(robotDto, dbRobotPoco);
            await _robotsManager.UpdateAsync(robotPoco);

            // The license type is touched only when the robot type changed, using the stored
            // tenant id.
            if (robotDto.Type != dbRobotDto.Type)
            {
                await _licenseService.UpdateRobotLicenseTypeAsync(robotDto.Id, robotDto.Type, dbRobotPoco.TenantId);
            }

            // For example, stored user "svc" with incoming "SVC" and the placeholder password
            // gives no write, while incoming "svc" with a new password writes it.
            if (ShouldUpdateCredential(robotDto.Username, robotDto.Password, dbRobotDto.Username))
            {
                await _credentialsProvider.SetCredentialAsync(
                    new CredentialInputParameters
                        {
                            RobotId = robotDto.Id,
                            UserName = robotDto.Username,
                            Password = robotDto.Password,
                        });
            }

            if (updateUser)
            {
                // The robot's user is found through its robot-key login, and its name is rebuilt
                // from the new robot name.
                var user = _userManager.GetByExternalLogin(Authorization.UiPathAuthorizationProvider.RobotProvider, robotPoco.Key);
                user.UserName = UiUser.CreateRobotUsername(robotPoco.Name);
                await _userManager.UpdateAsync(user);
            }
        }

        public async Task DeleteAsync(long id)
        {
            // Loaded first because its Key is needed after the robot row is deleted.
            var robot = await _robotsManager.GetInstanceAsync(id, changeTracking: true);

            // Throws if the robot's session is Busy and reported within the last two minutes.
            ValidateRobotSession(id);

            if (await _jobsManager.UncompletedJobsExistForRobot(robot.Id))
            {
                throw new BusinessConflictException(L(Messages.CannotDeleteRobotWithPendingOrRunningJobs));
            }

            await _robotsManager.DeleteAsync(id);

            // The authentication ticket cached under the robot key is removed.
            await _cacheManager.GetCache<string, AuthenticationTicket>(UiPathConsts.RobotAuthenticationTicketCacheName).RemoveAsync(robot.Key);

            await _credentialsProvider.RemoveCredentialAsync(new CredentialInputParameters { RobotId = id });

            // A session may not exist, so deletion runs only when one is found.
            var session = _sessionsManager.GetInstance(rs => rs.RobotId == id, changeTracking: true);

            if (session != null)
            {
                await _sessionsManager.DeleteAsync(session.Id);
            }

            // The license is released by robot key, not by id.
            await _licenseService.ReleaseAsync(robot.Key);

            // The user is deleted only when one is found for the robot-key login.
            var user = _userManager.GetByExternalLogin(Authorization.UiPathAuthorizationProvider.RobotProvider, robot.Key);
            if (user != null)
            {
                await _userManager.DeleteAsync(user);
            }
        }

        public async Task<long> CountAsync()
        {
            return await _robotsManager.CountAsync();
        }

        public string GetNamePropertyOfDto()
        {
            // Yields the property name of RobotDto.Name, that is "Name".
            return ExpressionHelpers.GetPropertyName((RobotDto dto) => dto.Name);
        }

        public Task<RobotLoginContext> GetRobotLoginContextAsync(string robotKey)
        {
            return _robotsManager.GetRobotLoginContextAsync(robotKey);
        }

        public Task<IEnumerable<RobotLoginContext>> GetRobotLoginContextByLicenseKeyAsync(string licenseKey)
        {
            return _robotsManager.GetRobotLoginContextByLicenseKeyAsync(licenseKey);
        }

        /// <summary>
        /// Returns null when the identity or its SID is missing, no domain context is available, or
        /// no computer account matches the SID.
        /// </summary>
        public string GetRobotMachineName(WindowsIdentity identity)
        {
            if (identity != null && identity.User != null)
            {
                // S-1-5-18 is the well-known LocalSystem SID; a caller running as it is treated as
                // this server, so the server's own machine name is returned.
                if (identity.User.Value == "S-1-5-18")
                {
                    return HttpContext.Current.Server.MachineName;
                }

                // The principal context is disposed by the using block; a null context means no
                // domain is configured.
                using (var principalContext = _userService.CreatePrincipalContext())
                {
                    if (principalContext == null)
                    {
                        Logger.Info("Getting machine identity failed due to domain not being set");
                        return null;
                    }

                    // The machine is looked up as a computer account by the caller's SID.
                    var machine = ComputerPrincipal.FindByIdentity(principalContext, IdentityType.Sid, identity.User.Value);
                    if (machine != null)
                    {
                        return machine.Name;
                    }
                }
            }

            return null;
        }

        public ConnectionData GetConnectionData(int tenantId, string machineName)
        {
            var licenseKey = GetLicenseKeyForTenantAndMachine(tenantId, machineName);
            var authority = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            return new ConnectionData
                       {
                           LicenseKey = licenseKey,
                           OrchestratorUrl = authority
                       };
        }

        public Dictionary<string, string> GetMachineNameToLicenseKeyMappings()
        {
            // Clearing the organization unit filter includes robots from every unit.
            using (CurrentUnitOfWork.SetOrganizationUnitId(null))
            {
                // Grouping by machine name keeps one robot per machine so ToDictionary gets unique
                // keys; when several robots share a machine, the first in its group supplies the
                // license key.
                return _robotsManager.FindAll(navigationProperties: null, changeTracking: true)
                    .GroupBy(r => r.MachineName)
                    .Select(r => r.FirstOrDefault())
                    .ToDictionary(a => a.MachineName, a => a.LicenseKey);
            }
        }

        private static bool ShouldUpdateCredential(string userName, string password, string oldUserName)
        {
            // True only when both values are present and either the password is not the
            // placeholder or the username differs ignoring case.
            return !CredentialIsEmpty(userName, password) 
                && (!password.Equals(PasswordPlaceholder) || !string.Equals(userName, oldUserName, StringComparison.InvariantCultureIgnoreCase));
        }

        private static bool CredentialIsEmpty(string userName, string password)
        {
            // Whitespace-only values count as empty.
            return string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password);
        }

        public async Task<IEnumerable<RobotDetailsDto>> GetMappingsForAsync(string licenseKey, string machineName)
        {
            // Both arguments must be non-whitespace before querying.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                throw new BadRequestException(L(Messages.InvalidArgument, "licenseKey"));
            }

            if (string.IsNullOrWhiteSpace(machineName))
            {
                throw new BadRequestException(L(Messages.InvalidArgument, "machineName"));
            }

            // Exact match on both license key and machine name.
            var query = _robotsManager.FindAll(navigationProperties: null, changeTracking: true)
                .Where(r => r.LicenseKey == licenseKey && r.MachineName == machineName);

            var queryResult = await _robotsManager.ExecuteQueryAsync(
                query: query.Select(r => new RobotDetailsDto
                                             {                                                
                                                 RobotKey = r.Key, 
                                                 MachineName = r.MachineName, 
                                                 RobotName = r.Name, 
                                                 RobotType = r.Type, 
                                                 User = r.UserName,
                                                 Id = r.Id
                                             })
                                       );

            // Licenses for all matched ids are fetched in one call, then read per robot by Id.
            var hasLicenses = await _licenseService.HaveLicensesAsync(queryResult.Select(x => x.Id));

            foreach (var robotDetailsDto in queryResult)
            {
                robotDetailsDto.HasLicense = hasLicenses[robotDetailsDto.Id];
            }

            return queryResult;
        }

        private void ValidateRobot(RobotDto newRobot)
        {
            // With ignoreBusyState set the session check cannot throw; the rule enforced here is a
            // non-empty Username.
            ValidateRobotSession(newRobot.Id, true);

            if (string.IsNullOrEmpty(newRobot.Username))
            {
                throw new BadRequestException(L(Messages.CannotHaveEmptyUserName));
            }
        }

        private void ValidateLicense(RobotDto robot, RobotDto oldRobot = null)
        {
            // Registration and expiry apply only to new robots, that is when oldRobot is null.
            var licenseInfo = _licenseService.GetLicenseInfo();
            if (oldRobot == null)
            {
                // Community edition is exempt from the registration requirement.
                if (!EditionHelper.IsCommunityEdition && !licenseInfo.IsRegistered)
                {
                    throw new BusinessConflictException(L(Messages.UnregisteredError));
                }

                if (licenseInfo.IsExpired)
                {
                    throw new BusinessConflictException(L(Messages.LicenseExpired));
                }
            }

            // The robot limit applies only to non-concurrent licensing; the old robot is passed so
            // an update is compared with its stored values.
            if (!licenseInfo.Concurrent && licenseInfo.IsRobotLimitExceeded(robot, oldRobot))
            {
                throw new BusinessConflictException(L(Messages.MaxRobotsAlreadyProvisioned, robot.Type));
            }
        }

        private void ValidateRobotSession(long robotId, bool ignoreBusyState = false)
        {
            // Id 0 is an unsaved robot, which has no session to check.
            if (robotId == default(long))
            {
                return;
            }

            var session = _sessionsManager.GetInstance(rs => rs.RobotId == robotId, null, true);

            // Passes when there is no session, the state is not Busy, or the last report is over
            // two minutes old; e.g. Busy and reported five minutes ago passes, Busy and reported
            // one minute ago throws.
            if (ignoreBusyState || (session?.State != Core.Enums.RobotState.Busy) || (session.ReportingTime < Clock.Now.AddMinutes(-2)))
            {
                return;
            }

            throw new BusinessConflictException(L(Messages.CannotDeleteBusyRobot));
        }

        private string GetLicenseKeyForTenantAndMachine(int tenantId, string machineName)
        {
            // The tenant filter is switched to the given tenant; the first robot on the machine
            // supplies the key, or null when there is none.
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                return _robotsManager.FindAll(navigationProperties: null, changeTracking: true)
                    .Where(r => r.MachineName == machineName)
                    .Select(r => r.LicenseKey)
                    .FirstOrDefault();
            }
        }
    }
}
