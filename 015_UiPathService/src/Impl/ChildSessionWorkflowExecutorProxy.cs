/*
 * Runs a workflow executor in the user's child session instead of launching it directly. It passes
 * the executable, arguments and logon timeout from the base proxy to the user-mode proxy.
 */
using System;
using System.Security.Principal;
using UiPath.Service.Core;
using UiPath.Models;
using UiPath.Robot.Activities.Api;
using UiPath.Service.Api;
using UiPath.Service.Logging;
using UiPath.Service.Settings;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace UiPath.Service.Impl
{
    class ChildSessionWorkflowExecutorProxy : UserWorkflowExecutorProxy
    {
        private readonly IUserModeProxy _userModeProxy;

        public ChildSessionWorkflowExecutorProxy(IMessageDispatcher dispatcher, IRobotSettings settings, IUserModeProxy userModeProxy, Guid id)
            : base(dispatcher, settings, id)
        {
            // The proxy is required because `Start` has no other way to reach the child session.
            _userModeProxy = userModeProxy ?? throw new ArgumentNullException(nameof(userModeProxy));
        }

        /// <summary>
        /// The request carries `GetLogonTimeout()` as its timeout, and the base class's force-stop
        /// token can cancel the launch while it is pending.
        /// </summary>
        public override Task Start() => _userModeProxy.StartProcessInSession(
            new StartProcessParameters { FileName = Executable, Arguments = Arguments, TargetSession = TargetSession.Child, RequestTimeout = GetLogonTimeout() },
            _ctsForceStop.Token);
    }
}
