/*
 * Parses the server's api-supported-versions header into a list of versions and derives feature
 * flags from it. Each flag is true when any listed version meets its rule, so a server that lists
 * several versions can enable old and new behaviour together. For example, "2.0,3.1,4.0" makes
 * every flag true except EnforceLicenseVerification.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using UiPath.Service.Orchestrator.Interfaces;

namespace UiPath.Service.Orchestrator.Clients
{
    class OrchestratorVersion : IOrchestratorVersion
    {
        List<Version> _apiVersions = new List<Version>();
        public OrchestratorVersion()
        {
        }

        public void Init(HttpResponseHeaders headers)
        {
            _apiVersions.Clear();
            try
            {
                // Only the first header value is used. A missing header makes GetValues throw, and
                // each comma-separated part must parse as a Version such as "3.1"; a bare "3"
                // makes Version.Parse throw.
                var apiVersions = headers.GetValues("api-supported-versions").FirstOrDefault();
                if (string.IsNullOrEmpty(apiVersions))
                    throw new NotSupportedException("Empty orchestrator api versions!");

                _apiVersions = apiVersions.Split(',').Select((s) => { return Version.Parse(s); }).ToList();
                if (_apiVersions.Count == 0)
                    throw new NotSupportedException("Empty list for orchestrator api versions!");
            }
            catch (Exception ex)
            {
                // The error is traced and rethrown, so the factory returns no client.
                Trace.TraceError("Error getting orchestrator api supported versions, ex : " + ex.ToString());
                throw;
            }
        }
        public bool SignalRClientPerRobot
        {
            get
            {
                return this._apiVersions.Exists((v) => { return (v.Major < 3); });
            }
        }

        public bool EnforceLicenseVerification
        {
            get
            {
                // The exact negation of SubmitJobStateAvailable: true only when no listed version
                // has major 3 or higher.
                return !this._apiVersions.Exists((v) => { return (v.Major >= 3); });
            }
        }

        public bool SubmitJobStateAvailable
        {
            get
            {
                return this._apiVersions.Exists((v) => { return (v.Major >= 3); });
            }
        }

        public bool SubmitBatchLogs
        {
            get
            {
                // True from 3.1 upward: a list holding only 3.0 gives false, while 3.1 or 4.0
                // gives true.
                return this._apiVersions.Exists((v) => { return (v.Major >= 4 || (v.Major == 3 && v.Minor >= 1)); });
            }
        }


        public bool ConcurrentLicensingAvailable
        {
            get
            {
                return this._apiVersions.Exists((v) => { return v.Major >= 4; });

            }
        }
    }
}
