/*
 * Picks the executor proxy for a job from the job's target session and the service's deployment
 * mode. Child-session jobs go through the user-mode proxy, and all other jobs run either under a
 * credential with session settings or as a plain user executor.
 */
using System;
using UiPath.Service.Core;
using UiPath.Service.Logging;
using UiPath.Service.Security;
using UiPath.Service.Settings;
using UiPath.Service.Utils;

namespace UiPath.Service.Impl
{
    public class NetFrameworkExecutorFactory : CoreExecutorFactory
    {
        public NetFrameworkExecutorFactory(IServiceProvider services) : base(services) { }

        /// <summary>
        /// The cases are tried in order: child session first, then a privileged service, then the
        /// user executor as the fallback for every other target session.
        /// </summary>
        public override IExecutor Create(CreateExecutorArgs args)
        {
            var jobModel = args.JobModel;
            var id = jobModel.Id;
            switch (jobModel.TargetSession)
            {
                case TargetSession.Child:
                    // A child session can only be reached through a user-mode proxy, so a request
                    // without one is refused with a localized error instead of falling back to
                    // another executor.
                    if (args.UserModeProxy == null)
                        throw new InvalidOperationException(Core.Properties.Resources.UnattendedJob_ChildSession_Denied);
                    return Create<ChildSessionWorkflowExecutorProxy>(args.UserModeProxy, id);
                default:
                    // When the service is privileged, it receives the job's credential and session
                    // settings, because it has to start the executor on the user's behalf.
                    if (ServiceDeployment.IsPrivilegedService)
                        return Create<ServiceWorkflowExecutorProxy>(args.Credential, jobModel.Settings.SessionSettings, id);
                    return Create<UserWorkflowExecutorProxy>(id);
            }
        }
    }
}
