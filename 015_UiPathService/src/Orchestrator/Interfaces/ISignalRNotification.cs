/*
 * Lists notification kinds for process changes, configuration retrieval and process start or stop.
 * A notification pairs a kind with a Guid and converts into an IMessage.
 */
using System;

namespace UiPath.Service.Orchestrator.Interfaces
{
    public enum NotificationType
    {
        ProcessPackageUpdated,
        ProcessAdded,
        ProcessDeleted,
        RetrieveConfiguration,
        StartProcess, 
        StopProcess 
    }

    public interface ISignalRNotification
    {
        NotificationType Type { get; set; }
        Guid Id { get; set; }

        UiPath.Service.Core.IMessage ToIMessage();
    }
}
