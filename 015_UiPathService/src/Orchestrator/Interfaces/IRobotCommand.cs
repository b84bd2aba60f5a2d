/*
 * Describes a command for one robot, with its identity, type, license flag, JSON payload and
 * execution settings, and converts it into an IMessage.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UiPath.Service.Core;
using UiPath.Service.Orchestrator.Models;

namespace UiPath.Service.Orchestrator.Interfaces
{
    public interface IRobotCommand
    {
        Guid RobotKey { get; set; }

        string UserName { get; set; }

        string RobotName { get; set; }

        RobotType RobotType { get; set; }

        bool HasLicense { get; set; }

        JObject Data { get; set; }

        /// <summary>
        /// Get-only, unlike the other members, so callers can edit the dictionary's entries but not
        /// replace it.
        /// </summary>
        Dictionary<string, object> ExecutionSettings { get; }

        IMessage ToIMessage();
    }
}
