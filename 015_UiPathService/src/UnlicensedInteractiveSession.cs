/*
 * Builds an orchestrator session for an unlicensed user by pairing a robot identity made from the
 * user's info with a token provider backed by the user-mode proxy.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Service.Core;
using UiPath.Service.Core.Orchestrator;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Models;

namespace UiPath.Service;

public sealed class UnlicensedInteractiveSession : OrchestratorSession, IAttendedSession, IUserSession, IUnlicensedSession
{
    public UnlicensedInteractiveSession(IServiceProvider services, IUserModeProxy userModeProxy, UiPath.Service.Api.UserInfo userInfo)
    {
        // GetRequiredService throws if no IOrchestratorState is registered.
        var orchestratorState = services.GetRequiredService<IOrchestratorState>();
        // RobotKey is a new random Guid on each construction, and the user Key is null when Id is
        // not a Guid, for example "abc".
        Robot = new OrchestratorRobot(
            orchestratorState.Client,
            new RobotDetails
            {
                UserInfo = userInfo,
                RobotKey = Guid.NewGuid(),
                RobotType = UiPath.Service.Api.RobotType.Unattended,
                RobotName = $"{userInfo.UserName}-unlicensed",
                UserDetails = new UiPath.Service.Api.UserDetails
                {
                    Email = userInfo.EmailAddress,
                    Key = Guid.TryParse(userInfo.Id, out var userGuid) ? userGuid : null,
                }
            },
            new InteractiveTokenProvider(userModeProxy));
        // ActivatorUtilities resolves the cache's constructor arguments from services.
        Processes = ActivatorUtilities.CreateInstance<LocalProcessCache>(services);
        this.UserModeProxy = userModeProxy;
    }
}
