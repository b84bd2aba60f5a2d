/*
 * Declares a WCF service for running jobs remotely over HTTP. StartJob posts job data as a raw
 * stream and returns a string, while QueryJob, CancelJob and RemoveJob take a job id from the URL
 * path. IUiPathRemoteDuplexCallback lists the calls made back to the client: completion, tracking
 * records answered with a boolean, log lines and package updates.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace UiPath.Models
{
    [ServiceContract]
    public interface IUiPathRemoteContract
    {

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/StartJob")]
        string StartJob(Stream jobInfo);

        [OperationContract]
        [WebGet(UriTemplate = "/QueryJob/{jobId}", ResponseFormat = WebMessageFormat.Json)]
        string QueryJob(string jobId);

        /// <summary>
        /// CancelJob and RemoveJob are one-way, so the caller gets no result or fault back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [WebGet(UriTemplate = "/CancelJob/{jobId}", ResponseFormat = WebMessageFormat.Json)]
        void CancelJob(string jobId);

        [OperationContract]
        [WebGet(UriTemplate = "/IsAlive", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        bool IsAlive();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/ListJobs")]
        string ListJobs();

        [OperationContract(IsOneWay = true)]
        [WebGet(UriTemplate = "/RemoveJob/{jobId}", ResponseFormat = WebMessageFormat.Json)]
        void RemoveJob(string jobId);
    }

    public interface IUiPathRemoteDuplexCallback
    {
        [OperationContract()]
        void OnJobCompleted(string invokeCompletedInfo);

        [OperationContract(IsOneWay = false)]
        bool OnTrackReceived(string trackRecord);

        [OperationContract(IsOneWay = true)]
        void OnLog(string LogMessage);

        [OperationContract()]
        void OnPackagesUpdated();
    }
}
