/*
 * Declares the session-based service contract that robot clients call. It adds job, server
 * connection, package, settings and license operations to IUiPathRemoteContract, and the service
 * can call clients back over the same channel.
 */
using System.ServiceModel;

namespace UiPath.Models
{
    /// <summary>
    /// The robot service's contract for clients that keep a session: the service calls them back
    /// through IUiPathRemoteDuplexCallback on the same channel.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IUiPathRemoteDuplexCallback))]
    public interface IUiPathRemoteDuplexContract : IUiPathRemoteContract
    {
        /// <summary>
        /// Being one-way, this call gets no reply, so the client neither waits for the job to
        /// resume nor hears of a failure.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ResumeJob(string jobId);

        [OperationContract]
        bool CanConnectToServer();

        [OperationContract]
        void ConnectToServer(string jsonConnectionInfo);

        [OperationContract]
        void DisconnectFromServer();

        [OperationContract]
        string GetServiceState();

        [OperationContract]
        string GetAssociatedProcesses();

        [OperationContract]
        void InstallPackage(string packageId, string packageVersion);

        /// <summary>
        /// The value comes back as object, so callers cast it to the setting's type, as the NuGet
        /// URL provider does with strings.
        /// </summary>
        [OperationContract]
        object GetSettingValue(SettingsName settingName);

        [OperationContract]
        void SetSettingValue(SettingsName settingName, object settingValue);

        [OperationContract]
        void AcquireServerLicense(int autoReleaseProcessId);

        [OperationContract]
        void ReleaseServerLicense();
    }
}
