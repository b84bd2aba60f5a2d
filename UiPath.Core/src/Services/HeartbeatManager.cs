using System;
using System.Threading.Tasks;
using Abp.Domain.Services;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Heartbeat;

namespace UiPath.Core.Services
{
    /// <summary>
    /// Reads what a heartbeat concerns and stores the states it reports.
    /// </summary>
    public class HeartbeatManager : DomainService
    {
        private readonly IHeartbeatRepository _heartbeatRepository;

        public HeartbeatManager(IHeartbeatRepository heartbeatRepository)
        {
            _heartbeatRepository = heartbeatRepository;
        }

        /// <summary>
        /// The robot's session and the reported job, or null for an unknown robot.
        /// </summary>
        public async Task<HeartbeatData> GetHeartbeatDataAsync(string robotKey, Guid jobKey)
        {
            var data = await _heartbeatRepository.GetHeartbeatDataAsync(robotKey, jobKey);
            data?.Normalize();
            return data;
        }

        public Task UpdateStatesAsync(HeartbeatData heartbeat, RobotStatus robotStatus, UiJob job)
        {
            return _heartbeatRepository.UpdateStatesAsync(heartbeat, robotStatus, job);
        }
    }
}
