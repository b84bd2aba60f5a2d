using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UiPath.Core;
using UiPath.Models;
using UiPath.Service.Orchestrator.Models;

namespace UiPath.Service.Core
{
    /// <summary>
    /// Lets the way items are taken from the queue be swapped. The token allows a blocked take to
    /// be cancelled.
    /// </summary>
    internal delegate IExecuteItem TakeFunc(BlockingCollection<IExecuteItem> items, CancellationToken token);

    internal interface IRobot
    {
        Guid Key { get; }
        RobotState State { get; }
        bool IsLocalRobot { get; }
        string UserName { get; }
        RobotDetails Details { get; }
    }

    internal interface IExecuteItem
    {
        void Execute();
    }

    /// <summary>
    /// Available is 0, so a default RobotState reads as Available.
    /// </summary>
    public enum RobotState
    {
        Available,
        Busy
    }

    internal interface IRobotProvider
    {
        /// <summary>
        /// Returns null if this machine has no robot to satisfy the identity.
        /// 
        /// Some running robot with the same identity will be returned. If there are
        /// multiple robots with the same identity, they will be returned in a 'random' order.
        /// </summary>
        IRobot TryTake(Guid robotKey, UserIdentity identity);

        /// <summary>
        /// A robot got from TryTake is expected back here when the caller no longer needs it.
        /// </summary>
        void ReturnToPool(IRobot robot);

        IEnumerable<IRobot> ListRobots();
    }
}
