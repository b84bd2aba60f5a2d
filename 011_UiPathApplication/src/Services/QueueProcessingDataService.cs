/*
 * Serves queue processing statistics for charts and for a paged queue status table, reading stored
 * processing records through the injected records manager. The two chart methods turn a time
 * window into a start time and a reporting unit and pass them to one shared query. That query
 * either returns one queue's records or merges all queues' records per time slot, using
 * count-weighted processing-time means. The status method reads only the running-total records,
 * computes an overall mean, then sorts and pages. It also returns the match count taken before
 * paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Timing;
using AutoMapper;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Extensions;
using UiPath.Application.Interfaces;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;
using UiPath.Core.Services.Queues;

namespace UiPath.Application.Services
{
    public class QueueProcessingDataService : UiPathAppServiceBase, IQueueProcessingDataService
    {
        /// <summary>
        /// Every query in this class starts from this manager's FindAll, so it is the only data
        /// source.
        /// </summary>
        private readonly QueueProcessingRecordsManager _queueProcessingRecordsManager;

        public QueueProcessingDataService(QueueProcessingRecordsManager queueProcessingRecordsManager)
        {
            _queueProcessingRecordsManager = queueProcessingRecordsManager;
        }

        public IEnumerable<QueueProcessingRecordDto> GetLastHourStats(long queueDefinitionId = 0)
        {
            // Window is the last 60 minutes at hourly granularity, ending at the current time by
            // the query's default.
            var start = Clock.Now.AddHours(-1);
            return GetQueueProcessingRecordsQuery(queueDefinitionId, ReportingUnit.Hour, start);
        }

        public IEnumerable<QueueProcessingRecordDto> GetLastDaysStats(int daysNo, long queueDefinitionId = 0)
        {
            // Any span of more than one day uses the Week unit and one day or less uses Day, so
            // daysNo 7 reads weekly records.
            var reportType = daysNo > 1 ? ReportingUnit.Week : ReportingUnit.Day;
            // Reaches one extra hour back, so daysNo 7 gives 7 * -24 - 1 = -169 hours before now.
            var start = Clock.Now.AddHours(daysNo * (-24) - 1);
            return GetQueueProcessingRecordsQuery(queueDefinitionId, reportType, start).ToList();
        }

        /// <summary>
        /// queueId 0 or below merges every queue, and a positive id limits results to that queue;
        /// start and end are both inclusive.
        /// </summary>
        private IEnumerable<QueueProcessingRecordDto> GetQueueProcessingRecordsQuery(long queueId, ReportingUnit reportType,
            DateTime start, DateTime? end = null)
        {
            // A missing end means the window runs up to the current time.
            end = end ?? Clock.Now;
            var query = _queueProcessingRecordsManager.FindAll()
                                                      .Where(qpr => qpr.ReportType == reportType
                                                                    && qpr.ProcessingTime >= start
                                                                    && qpr.ProcessingTime <= end);

            if (queueId > 0)
            {
                // Materialized before mapping so the DTO conversion runs in memory rather than in
                // the query.
                var list = query
                    .Where(qpr => qpr.QueueDefinitionId == queueId)
                    .ToList();

                return list.Select(ModelFactory.CreateModelFor);
            }
            else
            {
                // If queue is 0, this means we'll chart an aggregation of all queues' statuses.
                var normalized = query
                    .GroupBy(qpr => new { qpr.TenantId, qpr.ProcessingTime, qpr.OrganizationUnitId })
                    .ToList()
                    .Select(g =>
                    {
                        // Each mean weights a queue's time by its share of that outcome, for
                        // example 3 successes at 10 and 1 at 50 give 3/4*10 + 1/4*50 = 20.
                        var totalSuccessful = g.Sum(qpr => qpr.NumberOfSuccessfulTransactions);
                        // A zero total yields 0 and skips the division; decimal keeps the
                        // fractional weights from truncating.
                        var successfulMean = totalSuccessful == 0 ? 0 : g.Sum(qpr => qpr.NumberOfSuccessfulTransactions / (decimal)totalSuccessful * qpr.SuccessfulTransactionsProcessingTime);

                        var totalApplicationException = g.Sum(qpr => qpr.NumberOfApplicationExceptions);
                        var applicationExceptionMean = totalApplicationException == 0 ? 0 : g.Sum(qpr => qpr.NumberOfApplicationExceptions / (decimal)totalApplicationException * qpr.ApplicationExceptionsProcessingTime);

                        var totalBusinessException = g.Sum(qpr => qpr.NumberOfBusinessExceptions);
                        var businessExceptionMean = totalBusinessException == 0 ? 0 : g.Sum(qpr => qpr.NumberOfBusinessExceptions / (decimal)totalBusinessException * qpr.BusinessExceptionsProcessingTime);
                        // Counts are plain sums, and Convert.ToInt32 rounds each decimal mean to
                        // the nearest integer.
                        return new QueueProcessingRecordDto
                        {
                            NumberOfRemainingTransactions = g.Sum(qpr => qpr.NumberOfRemainingTransactions),
                            NumberOfInProgressTransactions = g.Sum(qpr => qpr.NumberOfInProgressTransactions),
                            ApplicationExceptionsProcessingTime = Convert.ToInt32(applicationExceptionMean),
                            BusinessExceptionsProcessingTime = Convert.ToInt32(businessExceptionMean),
                            SuccessfulTransactionsProcessingTime = Convert.ToInt32(successfulMean),
                            NumberOfApplicationExceptions = totalApplicationException,
                            NumberOfBusinessExceptions = totalBusinessException,
                            NumberOfSuccessfulTransactions = g.Sum(qpr => qpr.NumberOfSuccessfulTransactions),
                            NumberOfRetriedItems = g.Sum(qpr => qpr.NumberOfRetriedItems),
                            ProcessingTime = g.Key.ProcessingTime,
                            ReportType = reportType,
                            TenantId = g.Key.TenantId,
                            TotalNumberOfTransactions = g.Sum(qpr => qpr.TotalNumberOfTransactions)
                        };
                    });
                return normalized;
            }
        }

        public QueryResult<QueueProcessingStatus> GetProcessingStatus(string containsFilter, string sortExpression,
            bool ascending, int skip, int take)
        {
            // Loads the queue metadata along with each record and keeps only Total records whose
            // queue is not deleted.
            var query = _queueProcessingRecordsManager.FindAll(new[] { "UiQueueMetadata" })
                                                      .Where(q => q.ReportType == ReportingUnit.Total &&
                                                                  !q.UiQueueMetadata.IsDeleted);

            if (!containsFilter.IsNullOrEmpty())
            {
                // Lowercasing both sides makes the name or description match case-insensitive; an
                // empty or null filter skips this step.
                query = query.Where(q => q.UiQueueMetadata.Name.ToLower().Contains(containsFilter.ToLower()) ||
                                         q.UiQueueMetadata.Description.ToLower().Contains(containsFilter.ToLower()));
            }

            // Counted after filtering but before paging, so the result reports every match and not
            // just the page size.
            var totalCount = query.Count();

            // Projection is part of the query, so the mean below is built on the records rather
            // than in memory.
            var normalized = query.Select(q => new QueueProcessingStatus
            {
                LastProcessed = q.ProcessingTime,
                QueueDefinitionId = q.UiQueueMetadata.Id,
                QueueDefinitionName = q.UiQueueMetadata.Name,
                QueueDefinitionDescription = q.UiQueueMetadata.Description,
                QueueDefinitionAcceptAutomaticallyRetry = q.UiQueueMetadata.AcceptAutomaticallyRetry,
                QueueDefinitionMaxNumberOfRetries = q.UiQueueMetadata.MaxNumberOfRetries,
                QueueDefinitionEnforceUniqueReference = q.UiQueueMetadata.EnforceUniqueReference,
                ItemsToProcess = q.NumberOfRemainingTransactions,
                ItemsInProgress = q.NumberOfInProgressTransactions,
                ApplicationExceptionsNo = q.NumberOfApplicationExceptions,
                BusinessExceptionsNo = q.NumberOfBusinessExceptions,
                SuccessfulTransactionsNo = q.NumberOfSuccessfulTransactions,
                ApplicationExceptionsProcessingTime = q.ApplicationExceptionsProcessingTime,
                BusinessExceptionsProcessingTime = q.BusinessExceptionsProcessingTime,
                SuccessfulTransactionsProcessingTime = q.SuccessfulTransactionsProcessingTime,

                ProcessingMeanTime =
                    (q.NumberOfApplicationExceptions == 0
                        ? 0
                        : (q.NumberOfApplicationExceptions / (decimal) (q.NumberOfBusinessExceptions + q.NumberOfApplicationExceptions + q.NumberOfSuccessfulTransactions)) *
                        q.ApplicationExceptionsProcessingTime)
                    + (q.NumberOfBusinessExceptions == 0
                        ? 0
                        : (q.NumberOfBusinessExceptions / (decimal) (q.NumberOfBusinessExceptions + q.NumberOfApplicationExceptions + q.NumberOfSuccessfulTransactions)) *
                        q.BusinessExceptionsProcessingTime)
                    + (q.NumberOfSuccessfulTransactions == 0
                        ? 0
                        : (q.NumberOfSuccessfulTransactions / (decimal) (q.NumberOfBusinessExceptions + q.NumberOfApplicationExceptions + q.NumberOfSuccessfulTransactions)) *
                        q.SuccessfulTransactionsProcessingTime),

                TotalNumberOfTransactions = q.NumberOfBusinessExceptions +
                                            q.NumberOfApplicationExceptions +
                                            q.NumberOfSuccessfulTransactions
            });

            // Without a sort expression rows are ordered by queue name, and ascending only applies
            // to the given expression.
            var ordered = string.IsNullOrEmpty(sortExpression)
                ? normalized.OrderBy(r => r.QueueDefinitionName)
                : normalized.SortBy(sortExpression, ascending);

            // Paging runs after ordering, so skip and take select a stable slice of the sorted
            // rows.
            var finalList = ordered.ApplyPaging(skip, take).ToList();
            return new QueryResult<QueueProcessingStatus>(finalList, totalCount);
        }
    }
}
