using System;

namespace UiPath.Application.Dto.Queues
{
    /// <summary>
    /// What a robot sends to start a transaction: the item to create (or take) and the robot's key.
    /// </summary>
    public class TransactionDataDto
    {
        public QueueItemDataDto ItemData { get; set; }

        public Guid RobotKey { get; set; }
    }
}
