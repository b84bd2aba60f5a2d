/*
 * Streams a filtered export of entities into a stream by running a database reader and a writer at
 * the same time. Export starts a producer that pages through projected DTOs in ascending Id order
 * and a consumer that writes each batch through the export writer. The two are joined by a queue
 * that holds at most five batches. Both share one linked cancellation source, so a failure on
 * either side logs, cancels the source and rethrows, which stops the other side. The producer
 * marks the queue complete after a short batch, and that ends the consumer's loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.OData.Query;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Domain.Entities;
using AutoMapper.QueryableExtensions;
using UiPath.Application.Reports;
using UiPath.Core.Helpers;
using UiPath.Core.Logging;
using UiPath.Core.Model.Query;
using UiPath.Core.Services;
using System.Threading;

namespace UiPath.Application.Services
{
    public class ExportBuilder<TEntity, TDto> : ApplicationService
        where TEntity : class, IEntity<long>
        where TDto : EntityDto<long>
    {
        public const int BatchSize = 10000;
        /// <summary>
        /// The builder sets its own ordering and paging, so the caller's expand, select, orderby,
        /// top and skip options are ignored and only the remaining options such as filters are
        /// applied.
        /// </summary>
        private const AllowedQueryOptions IgnoredQueryOptions =
            AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Skip;

        /// <summary>
        /// closeStream decides whether the consumer closes the stream when it ends, after success
        /// or failure.
        /// </summary>
        public ExportBuilder(EntityManager<TEntity> entityManager, IExportWriter<TDto> exportWriter, IUiPathLogger logger, bool closeStream = true)
        {
            EntityManager = entityManager;
            ExportWriter = exportWriter;
            CloseStream = closeStream;
            Logger = logger;
        }

        protected EntityManager<TEntity> EntityManager { get; set; }
        protected IExportWriter<TDto> ExportWriter { get; set; }
        protected bool CloseStream { get; set; }

        public async Task Export(IQueryOptions<TDto, long> queryOptions, Stream stream, CancellationToken parentCancellationToken)
        {
            // The bound of five batches makes the producer wait when writing lags, so at most
            // about 50,000 DTOs sit in the queue.
            var queue = new BlockingCollection<IEnumerable<TDto>>(5);
            var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(parentCancellationToken);

            var producer = Task.Run(async () =>
            {
                await Producer(queryOptions, queue, linkedCancellationTokenSource);
            });

            var consumer = Task.Run(() => Consumer(queue, stream, linkedCancellationTokenSource));

            await Task.WhenAll(producer, consumer);
        }

        private async Task Producer(
            IQueryOptions<TDto, long> queryOptions,
            BlockingCollection<IEnumerable<TDto>> queue,
            CancellationTokenSource cancellationTokenSource)
        {
            // Paging goes by key: each query asks only for Ids above the last one seen. For
            // example, a full batch ending at Id 20000 makes the next query start after 20000.
            long lastId = 0;
            bool needNext = true;
            try
            {
                while (!cancellationTokenSource.Token.IsCancellationRequested && needNext)
                {
                    var baseQ = EntityManager.FindAll().ProjectTo<TDto>();
                    var q = baseQ
                        .Where(item => item.Id > lastId)
                        .OrderBy(item => item.Id)
                        .AsQueryable();
                    q = queryOptions.ApplyTo(q, IgnoredQueryOptions);
                    q = q.Take(BatchSize);
                    var list = await EntityManager.ExecuteQueryAsync(q, cancellationTokenSource.Token);
                    queue.Add(list, cancellationTokenSource.Token);
                    // A batch smaller than BatchSize ends paging. If exactly 10,000 rows remain,
                    // one extra query returns an empty list, and that list is still queued.
                    if (list.Count < BatchSize)
                    {
                        needNext = false;
                        queue.CompleteAdding();
                    }
                    else
                    {
                        lastId = list.Last().Id;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed getting data from database for export.", e);
                // Cancelling wakes the consumer from its blocking TryTake, so it stops instead of
                // waiting forever.
                cancellationTokenSource.Cancel();
                throw;
            }
        }

        private Task Consumer(
            BlockingCollection<IEnumerable<TDto>> queue,
            Stream stream,
            CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                // Initialize runs once, before any batch is appended.
                ExportWriter.Initialize(stream);
                stream.Flush();

                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    IEnumerable<TDto> query;
                    // A timeout of -1 waits without limit. TryTake returns false once the queue is
                    // completed and empty, which is the normal end.
                    var success = queue.TryTake(out query, -1, cancellationTokenSource.Token);
                    if (!success)
                    {
                        return TaskHelpers.CompletedTask;
                    }

                    ExportWriter.Append(query.ToList());
                    stream.Flush();
                }

                // This is reached only when cancellation stopped the loop, so the task faults
                // instead of completing quietly.
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
            }
            catch (Exception e)
            {
                Logger.Error("Exporting CSV failed.", e);
                cancellationTokenSource.Cancel();
                throw;
            }
            finally
            {
                // The stream is closed here on both success and failure when CloseStream is set.
                if (CloseStream)
                {
                    stream.Close();
                }
            }

            return TaskHelpers.CompletedTask;
        }
    }
}
