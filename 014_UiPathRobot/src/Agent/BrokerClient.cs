using System;
using System.Collections.Generic;
using System.Diagnostics;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Models.Service.Models;
using UiPath.Shared;

namespace UiPath.Robot.Agent
{
    /// <summary>
    /// The robot's client of the robot service (UiPath.Broker.UiPathRemote), over the shared duplex
    /// proxy of ServiceFactory.
    /// </summary>
    public class BrokerClient
    {
        public delegate void CompletedHandler(string processName, IDictionary<string, object> output, Exception ex);

        /// <summary>
        /// A job of this client has ended: its output arguments, or the error it ended with.
        /// </summary>
        public event CompletedHandler OnCompleted;

        /// <summary>
        /// The service's packages changed, so the process list is stale.
        /// </summary>
        public event EventHandler OnRefreshNeeded;

        public event EventHandler<LogEventArgs> OnLog;

        private readonly UiPathDuplexProxy _proxy;

        public BrokerClient()
        {
            _proxy = ServiceFactory.Instance.GetDuplexProxy();
            _proxy.JobCompleted += (sender, args) => OnCompleted?.Invoke(args.ProcessName, args.Output, args.Error);
            _proxy.PackagesUpdated += (sender, args) => OnRefreshNeeded?.Invoke(this, EventArgs.Empty);
            _proxy.LogReceived += (sender, args) => OnLog?.Invoke(this, args);
        }

        /// <summary>
        /// Null when the service sends no list.
        /// </summary>
        public List<PublishedProcess> GetAssociatedProcesses()
        {
            return JsonParser.DeserializeObject<List<PublishedProcess>>(_proxy.GetAssociatedProcesses());
        }

        public List<JobModel> GetRunningJobs() => _proxy.ListJobs();

        public Guid StartJob(WorkflowFileInfo workflowFile, string processName, IDictionary<string, object> inputArguments = null)
        {
            return _proxy.StartJob(new JobModel
            {
                WorkflowFile = workflowFile,
                ProjectName = processName,
                InputArguments = inputArguments,
                Type = JobType.User
            });
        }

        public JobStatus QueryJob(string jobId) => _proxy.QueryJob(jobId);

        public void InstallPackage(string packageId, string packageVersion) => _proxy.InstallPackage(packageId, packageVersion);

        public void CancelJob(Guid jobId) => _proxy.CancelJob(jobId.ToString());

        public ServiceState GetServiceState() => JsonParser.DeserializeObject<ServiceState>(_proxy.GetServiceState());

        public void ConnectToServer(IConnectionInfo connectionInfo)
        {
            connectionInfo.ThrowIfInvalid();
            _proxy.ConnectToServer(JsonParser.SerializeObject(connectionInfo));
        }

        public void DisconnectFromServer() => _proxy.DisconnectFromServer();

        /// <summary>
        /// With autoRelease the service releases the licence when this process ends.
        /// </summary>
        public void AcquireServerLicense(bool autoRelease)
        {
            _proxy.AcquireServerLicense(autoRelease ? Process.GetCurrentProcess().Id : 0);
        }

        public void ReleaseServerLicense() => _proxy.ReleaseServerLicense();

        public object GetSettingValue(SettingsName settingName) => _proxy.GetSettingValue(settingName);

        public void SetSettingValue(SettingsName settingName, object settingValue) => _proxy.SetSettingValue(settingName, settingValue);
    }
}
