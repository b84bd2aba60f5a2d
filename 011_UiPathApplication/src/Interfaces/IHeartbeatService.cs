/*
 * Robot heartbeat handling: one call records the reported states, the other returns the robot
 * commands to answer those heartbeats with.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using UiPath.Application.Dto.RobotService;
using UiPath.Core.Model.Commands;

namespace UiPath.Application.Interfaces
{
    public interface IHeartbeatService : IApplicationService, ITransientDependency
    {
        Task UpdateStatesAsync(IEnumerable<HeartbeatDto> heartbeats);

        Task<IEnumerable<RobotCommand>> GetCommandsAsync(IEnumerable<HeartbeatDto> heartbeats);
    }
}
