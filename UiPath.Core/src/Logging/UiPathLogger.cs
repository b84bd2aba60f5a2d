/*
 * Turns a robot's level name, message and context values into one UiLog row and inserts it through
 * a repository resolved for each call. WriteLog first picks the level, then copies the context's
 * named values into the row's text columns, then inserts the row in a new unit of work set to the
 * context's tenant. The Warn and Error overloads log the exception under its own message. Server
 * messages go through the console logger base.
 */
using System;
using System.Collections.Generic;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Timing;
using Castle.Core.Logging;
using UiPath.Core.Enums;
using UiPath.Core.Model;

namespace UiPath.Core.Logging
{
    /// <summary>
    /// Writes the server's messages to the console and stores the robots' entries in the Logs
    /// table, in a unit of work of their own, under the context's tenant and organization unit.
    /// </summary>
    public class UiPathLogger : ConsoleLogger, IUiPathLogger
    {
        /// <summary>
        /// The robot's level names that are not the stored level's own.
        /// </summary>
        private static readonly Dictionary<string, LogLevel> RobotLevels = new Dictionary<string, LogLevel>(StringComparer.OrdinalIgnoreCase)
        {
            ["Verbose"] = LogLevel.Trace, ["Information"] = LogLevel.Info, ["Warning"] = LogLevel.Warn, ["Critical"] = LogLevel.Fatal
        };

        private readonly IIocResolver _iocResolver;

        /// <summary>
        /// The console base drops messages below Warn, so the server's Debug and Info calls write
        /// nothing.
        /// </summary>
        public UiPathLogger(IIocResolver iocResolver)
            : base("UiPath", LoggerLevel.Warn)
        {
            _iocResolver = iocResolver;
        }

        public void Warn(Exception exception)
        {
            Warn(exception.Message, exception);
        }

        public void Error(Exception exception)
        {
            Error(exception.Message, exception);
        }

        public void WriteLog(LogContextData context, string level, string message, DateTime? timeStamp)
        {
            // The table's aliases come first, then the enum's own names, both ignoring case. For
            // example "warning" becomes Warn through the table, a numeric string such as "3"
            // parses as that number, and null or an unknown name falls back to Info.
            if (!RobotLevels.TryGetValue(level ?? string.Empty, out var logLevel) && !Enum.TryParse(level, true, out logLevel))
            {
                logLevel = LogLevel.Info;
            }

            // Returns null when the key is missing or its value is null; context itself must not
            // be null.
            string Text(string key) => context.TryGetValue(key, out var value) ? value?.ToString() : null;
            // A missing or malformed jobId leaves Guid.Empty, which the row stores as a null
            // JobKey.
            Guid.TryParse(Text("jobId"), out var jobKey);
            var log = new UiLog
            {
                Level = logLevel,
                Message = message,
                TimeStamp = timeStamp ?? Clock.Now,
                ProcessName = Text("processName"),
                RobotName = Text("robotName"),
                WindowsIdentity = Text("windowsIdentity"),
                JobKey = jobKey == Guid.Empty ? (Guid?)null : jobKey,
                RawMessage = Text("rawMessage"),
                TenantId = context.TenantId ?? 0,
                OrganizationUnitId = context.OrganizationUnitId ?? 0
            };

            // RequiresNew gives the insert its own transaction, so it commits even if the caller's
            // unit of work rolls back. The resolved services are released when the using blocks
            // end.
            using (var unitOfWorkManager = _iocResolver.ResolveAsDisposable<IUnitOfWorkManager>())
            using (var repository = _iocResolver.ResolveAsDisposable<IRepository<UiLog, long>>())
            using (var uow = unitOfWorkManager.Object.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                // The tenant is set only around the insert and is restored when this scope is
                // disposed.
                using (unitOfWorkManager.Object.Current.SetTenantId(context.TenantId))
                {
                    repository.Object.Insert(log);
                }

                // Disposing the unit of work without Complete would discard the insert.
                uow.Complete();
            }
        }
    }
}
