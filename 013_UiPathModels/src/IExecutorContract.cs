using System;
using System.ServiceModel;

namespace UiPath.Models
{
    /// <summary>
    /// A session is required because the service calls the connected executor back through
    /// IExecutorContractCallback on that same channel.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IExecutorContractCallback))]
    public interface IExecutorContract
    {
        [OperationContract]
        void JobCompleted(string serializedInvokeCompleted);

        /// <summary>
        /// Called from clientside to sever
        /// </summary>
        /// <returns>Returns true if entry was actually written at the end point, else false, for example canceled sync tracking record</returns>
        [OperationContract]
        bool TrackReceived(string serializedTrackingRecord);

        [OperationContract]
        string Available(Guid executorId, int processId, int windowsSessionId);

        [OperationContract]
        bool IsAlive();

        /// <summary>
        /// This is one-way, so the executor neither waits for the service nor sees its exceptions.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnLogMessage(Guid executorId, string message);

        [OperationContract]
        IntPtr OpenFile(Guid executorId, string fullPath);
    }

    public interface IExecutorContractCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnInvokeJob(string jobInfo);

        [OperationContract(IsOneWay = true)]
        void OnResumeJob();

        [OperationContract(IsOneWay = true)]
        void OnStopInstance(bool kill = true);
    }
}
