/*
 * Gets a duplex proxy to the robot service in Initialize and reads the service state to decide
 * whether a licence may be requested. Later, AcquireLicense asks that service for a server licence
 * for the current process. Initialize must run first: CanAcquire starts false, and only Initialize
 * can set it. Initialize and the email overload write exceptions to the trace log. The
 * parameterless AcquireLicense lets exceptions propagate.
 */
using System;
using System.Diagnostics;
using UiPath.Models;
using UiPath.Models.Service.Models;
using UiPath.Shared;
using UiPath.Workflow.Services.Interfaces;

namespace UiPath.Workflow.Services
{
    public class OrchestratorLicensingService : IOrchestratorLicensingService
    {
        private UiPathDuplexProxy _proxy;
        public bool CanAcquire { get; private set; }
        public bool IsLicensed { get; private set; }

        public void Initialize()
        {
            try
            {
                _proxy = ServiceFactory.Instance.GetDuplexProxy(null); // will not connect nor create the proxy
                if (_proxy != null)
                {
                    var response = _proxy.GetServiceState();
                    var proxyServiceState = JsonParser.DeserializeObject<ServiceState>(response);
                    // Any state other than Updating allows acquiring. If the proxy is null or a
                    // call throws, CanAcquire keeps its previous value.
                    CanAcquire = proxyServiceState.ConnectionState != ConnectionState.Updating;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Orchestrator Licensing Service error " + ex);
            }
        }

        public void AcquireLicense()
        {
            // Reset first, so an early return or an exception from the proxy call leaves
            // IsLicensed false.
            IsLicensed = false;

            if (!CanAcquire) return;

            // The current process ID is the only value sent with the request.
            var myPID = Process.GetCurrentProcess().Id;

            _proxy?.AcquireServerLicense(myPID);
            IsLicensed = true;
        }

        /// <summary>The robot service acquires the licence for this process; the e-mail is not part of its request. A refusal gives false.</summary>
        public bool AcquireLicense(string email)
        {
            try
            {
                AcquireLicense();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Orchestrator Licensing Service error " + ex);
            }
            // Stays false when AcquireLicense threw before setting it, because it was reset at its
            // start.
            return IsLicensed;
        }
    }
}
