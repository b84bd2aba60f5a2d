/*
 * Parses a pushed JSON notification into an object that can produce an internal message.
 * FromJsonValue reads the text once as the base class to learn Type, then reads it again as the
 * subclass chosen for that type. ToIMessage on the result gives a package install or delete, a
 * RetrieveCommandsMsg, or null from the base class.
 */
using System;
using System.Diagnostics;
using UiPath.Models;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Remote;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Shared;

namespace UiPath.Service.Orchestrator.Impl
{
    // we need this easy notificaton for parsing
    internal class SignalRNotification : ISignalRNotification
    {
        /// <summary>
        /// Init notification by its real type from JSON payload
        /// </summary>
        public static ISignalRNotification FromJsonValue(string jsonValue)
        {
            // Null text, or text that parses to null, ends in InvalidOperationException rather
            // than a null result.
            if (jsonValue == null)
                throw new InvalidOperationException("Invalid json notification!");
            
            // get common type
            var notification = JsonParser.DeserializeObject<SignalRNotification>(jsonValue);
            if (notification == null)
                throw new InvalidOperationException("Invalid notification!");

            // parse by type
            switch (notification.Type)
            {
                case NotificationType.ProcessPackageUpdated:
                case NotificationType.ProcessAdded:
                case NotificationType.ProcessDeleted:
                    return JsonParser.DeserializeObject<NotificationPackage>(jsonValue);

                case NotificationType.RetrieveConfiguration:
                    return JsonParser.DeserializeObject<NotificationRetriveConfiguration>(jsonValue);

                // Start and stop notifications, like configuration requests and unknown types,
                // yield a RetrieveCommandsMsg when converted.
                case NotificationType.StartProcess:
                case NotificationType.StopProcess:
                    return JsonParser.DeserializeObject<NotificationRetriveConfiguration>(jsonValue);

                default:
                    // Unknown types are only traced as a warning, so parsing still returns a
                    // notification that converts to a message.
                    Trace.TraceWarning($"Unknown notification type {notification.Type}");
                    return JsonParser.DeserializeObject<NotificationRetriveConfiguration>(jsonValue);
            }
        }

        #region Public properties

        public NotificationType Type { get; set; }
        public Guid Id { get; set; }

        #endregion
        /// <summary>
        /// Returning null here means there is nothing to dispatch; the provider skips such
        /// notifications.
        /// </summary>
        public virtual IMessage ToIMessage()
        {
            return null;
        }
      

        protected class NotificationRetriveConfiguration : SignalRNotification
        {
            public override IMessage ToIMessage()
            {
                return new NotificationProcessor.RetrieveCommandsMsg();
            }
        }

        protected class NotificationPackage : SignalRNotification
        {
            public string ProcessName { get; set; }
            public string PackageId { get; set; }
            public string PackageVersion { get; set; }

            /// <summary>
            /// Install and delete share the package id and version; only ProcessDeleted becomes a
            /// delete, and every other type routed here becomes an install.
            /// </summary>
            public override IMessage ToIMessage()
            {
                var packageInfo = new WorkflowFileInfo(PackageId, PackageVersion, null);
                if (Type == NotificationType.ProcessDeleted)
                {
                    return new DeletePackageMsg(packageInfo);
                }
                return new InstallPackageMsg(packageInfo, null);
            }
        }
    }
}
