using System.Security.Claims;
using System.Threading;
using Abp.Runtime.Session;

namespace UiPath.Core.Extensions
{
    public static class RobotSessionExtensions
    {
        /// <summary>
        /// The claim a robot's sign-in carries its key in.
        /// </summary>
        public const string RobotKeyClaimType = "UiPath.RobotKey";

        /// <summary>
        /// The key of the robot making the call, or null when a user makes it.
        /// </summary>
        public static string GetRobotKey(this IAbpSession session)
        {
            return (Thread.CurrentPrincipal?.Identity as ClaimsIdentity)?.FindFirst(RobotKeyClaimType)?.Value;
        }
    }
}
