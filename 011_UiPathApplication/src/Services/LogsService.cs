/*
 * Reads stored log entries as paged DTOs, writes robot log messages sent as JSON, and exports logs
 * through an export writer. FindAll and Export read through the shared UiLog entity manager.
 * WriteLog and WriteLogs both pass through the private Log method. Log requires a "message"
 * property. It copies the other JSON properties into a log context, adds the session's tenant and
 * organization unit, the tenant's index name and the raw JSON, and hands everything to the logger.
 */
namespace UiPath.Application.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using Abp.Configuration;

    using AutoMapper.QueryableExtensions;

    using UiPath.Application.Dto;
    using UiPath.Application.Interfaces;
    using UiPath.Application.Reports;
    using UiPath.Core.Extensions;
    using UiPath.Core.Model;
    using UiPath.Core.Model.Query;
    using UiPath.Core.Services;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using IQueryResult = UiPath.Core.Model.QueryResult<UiPath.Application.Dto.LogDto>;

    /// <summary>
    /// Implements application logic for log management. 
    /// </summary>
    public class LogsService : UiPathAppServiceBase, ILogsService
    {
        /// <summary>
        /// Entity manager for UiLog rows; FindAll queries it and Export passes it to the export
        /// builder.
        /// </summary>
        private readonly EntityManager<UiLog> _logsManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogsService"/> class.
        /// </summary>
        public LogsService(EntityManager<UiLog> logsManager)
        {
            this._logsManager = logsManager;
        }

        /// <inheritdoc/>
        public IQueryResult FindAll(IQueryOptions<LogDto, long> queryOptions)
        {
            var entityQueryWithNoTracking = this._logsManager.FindAll();

            // The projection to LogDto uses the expand properties from the query options, so
            // expanded navigation data is loaded only when the caller asks for it.
            var entityQuery = entityQueryWithNoTracking.ProjectTo<LogDto>(null, queryOptions.GetExpandProperties());

            var dtos = queryOptions.GetList(entityQuery);

            // The count comes from a separate call on the same projected query, not from the
            // materialized list.
            var count = queryOptions.GetCount(entityQuery);

            // Timestamps are normalized through ABP's Clock after materialization, on the
            // in-memory DTOs, so the query sent to the store is unchanged.
            dtos.ForEach(log => log.TimeStamp = Abp.Timing.Clock.Normalize(log.TimeStamp));

            return new IQueryResult(dtos, count);
        }

        /// <inheritdoc/>
        [SuppressMessage(
            "Style",
            "IDE0060:Remove unused parameter",
            Justification = "Needed to specify in method signature the formatting of the message")]
        public void WriteLog(JObject logMessage)
        {
            this.Log(logMessage);
        }

        /// <inheritdoc/>
        public void WriteLogs(IEnumerable<string> logEntries, CancellationToken cancellationToken)
        {
            // Cancellation is checked before each entry, so entries already written stay written
            // and the method simply returns.
            foreach (var logEntry in logEntries)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                JObject logMessage;

                try
                {
                    logMessage = JObject.Parse(logEntry);
                }
                catch (JsonReaderException)
                {
                    // Entries that are not valid JSON are skipped silently. A FormatException
                    // thrown by Log for valid JSON without a "message" property is not caught
                    // here, so it ends the whole batch.
                    continue;
                }

                this.Log(logMessage);
            }
        }

        /// <inheritdoc/>
        public async Task Export(IExportWriter<LogDto> exportWriter, IQueryOptions<LogDto, long> queryOptions, Stream stream, CancellationToken cancellationToken)
        {
            var exportBuilder = new ExportBuilder<UiLog, LogDto>(this._logsManager, exportWriter, this.Logger);

            await exportBuilder.Export(queryOptions, stream, cancellationToken);
        }

        private void Log(JObject message)
        {
            // SelectToken reads the "message" property of the top-level object; it must be present
            // or the entry is rejected.
            var messageProperty = message.SelectToken("message");

            if (messageProperty == null)
            {
                throw new FormatException("Message property expected");
            }

            var context = new Core.Logging.LogContextData
                               {
                                   SourceId = "Robot",
                               };

            // The message text is the token converted to object and then to string, whatever JSON
            // type it holds.
            var finalMessage = messageProperty.Value<object>().ToString();

            context.TenantId = this.AbpSession.TenantId;
            context.OrganizationUnitId = this.AbpSession.GetOrganizationUnitId();

            string level = null;
            DateTime? timeStamp = null;

            // Every property, including "message" itself, goes into the context except "level" and
            // "timeStamp". Those two are pulled out and passed to the logger separately; either
            // stays null when absent.
            foreach (var property in message)
            {
                try
                {
                    if (property.Key == "level")
                    {
                        level = property.Value.Value<string>();
                        continue;
                    }

                    if (property.Key == "timeStamp")
                    {
                        // The timestamp is converted to UTC. A value that cannot be read as a
                        // DateTime throws, is logged as a warning below, and leaves timeStamp
                        // null.
                        timeStamp = property.Value.Value<DateTime>().ToUniversalTime();
                        continue;
                    }

                    if (property.Value is JValue value)
                    {
                        context[property.Key] = value.Value; // keep value type as is for Kibana filtering to work
                    }
                    else
                    {
                        // Objects and arrays are stored as their JSON text rather than as nested
                        // tokens.
                        context[property.Key] = property.Value.Value<object>().ToString();
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one property only drops that property; the remaining properties
                    // are still processed.
                    this.Logger.Warn(ex);
                }
            }

            // Set after the message's properties, so none of them can change the tenant's index.
            // Host sessions have no tenant and read the setting for tenant 0.
            context["indexName"] = this.SettingManager.GetSettingValue("LoggingIndex", this.AbpSession.TenantId.GetValueOrDefault());

            // Like indexName, rawMessage is set after the loop, so it replaces any message
            // property with the same name.
            context["rawMessage"] = message.ToString();

            this.Logger.WriteLog(context, level, finalMessage, timeStamp);
        }
    }
}
