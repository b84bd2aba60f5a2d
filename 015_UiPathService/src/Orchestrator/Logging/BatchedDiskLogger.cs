/*
 * Buffers log messages on disk and sends them in batches per robot. WriteLog only puts messages in
 * an in-memory queue and signals. One background task moves them into a LiteDB collection, and a
 * second reads up to a batch of stored records, groups them by robot key and sends each group
 * through the supplied function. A record is deleted only after its send succeeds. Initialize must
 * run before Shutdown, which cancels both tasks, waits for them and closes the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiteDB;
using UiPath.Service.Orchestrator.Core;

namespace UiPath.Service.Orchestrator.Logging
{
    public class BatchedDiskLogger : ILogWriter
    {
        private readonly int _logsPerBatch;
        private Func<IEnumerable<string>, Guid, CancellationToken, Task> _loggingFunc;
        /// <summary>
        /// Idle wait between polls of the local store when the last poll found nothing.
        /// </summary>
        private readonly int _timeWaitLogs = 250; // 250 ms

        private Task _processingTask;
        private CancellationTokenSource _cts;

        private readonly ConcurrentQueue<LogData> _logsQueue = new ConcurrentQueue<LogData>();
        private readonly AutoResetEvent _signalLogsEvent = new AutoResetEvent(false);

        private readonly string _collectionName = "LogMessage";
        /// <summary>
        /// Guards the database handle so inserts, rebuilds and disposal do not run at the same
        /// time.
        /// </summary>
        private readonly object _syncShrinkDb = new object();
        private LiteDatabase _queueDb;
        private string _queuePath;
        private Task _addToLocalStorageTask;

        public BatchedDiskLogger(int logsPerBatch)
        {
            _logsPerBatch = logsPerBatch;
        }
        /// <summary>
        /// Opens the local queue and starts the logging tasks.
        /// </summary>
        ///<param name="queuePath">Queue file path</param>
        /// <param name="loggingFunc">The function that sends a batch of logs for a robot</param>
        /// <returns>True when started, false on error</returns>
        [ExcludeFromCodeCoverage]
        public bool Initialize(string queuePath, Func<IEnumerable<string>, Guid, CancellationToken, Task> loggingFunc)
        {
            // log does not handle exception
            try
            {
                // started already?
                if (_processingTask != null && !_processingTask.IsCompleted)
                    throw new NotSupportedException("Already initialized!");

                // queue file path
                if (string.IsNullOrEmpty(queuePath))
                    throw new ArgumentException("queuePath");
                _queuePath = queuePath; 

                // logging function
                _loggingFunc = loggingFunc ?? throw new ArgumentNullException("loggingFunc");

                //if folder does not exist, create it
                string directory = Path.GetDirectoryName(_queuePath);
                // Only the parent folder is created; the database file itself is opened or created
                // by LiteDatabase.
                if (directory != null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                _queueDb = new LiteDatabase(_queuePath);
                // start task logger
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;

                // Both tasks share one token, so a single Cancel in Shutdown stops both.
                _addToLocalStorageTask = Task.Run(() => AddToLocalStorageFunc(ct), ct);
                _processingTask = Task.Run(async () => await LogThreadFunc(ct), ct);

                return true;
            }
            // ReSharper disable once CatchAllClause
            catch (Exception err)
            {
                // exception already logged, return error
                Trace.TraceError("BatchedDiskLogger.Initialize failed for queue: '" + queuePath + "', reason " + err);
                // Failures are traced and reported through the return value rather than thrown.
                return false;
            }
        }
        
        public void WriteLog(LogData logData)
        {
            if (logData == null)
                return;
            
            // Enqueuing and signalling do no disk or network work, so callers are not held up by
            // storage or sending.
            _logsQueue.Enqueue(logData);
            _signalLogsEvent.Set();
        }

        /// <summary>
        /// Wait for queued logs to get flushed. 
        /// </summary>
        public async Task Shutdown()
        {
            // Calling Shutdown before a successful Initialize, or a second time, throws because
            // the tasks are null.
            if (_processingTask == null || _addToLocalStorageTask == null)
                throw new NotSupportedException("Logger not started!");
            // only call once
            using (_cts)
            {
                _cts.Cancel();
                // Waiting for both tasks before disposing keeps either loop from using a closed
                // database.
                await Task.WhenAll(_processingTask, _addToLocalStorageTask);
                _processingTask = null;
                _addToLocalStorageTask = null;
                lock (_syncShrinkDb)
                {
                    _queueDb?.Dispose();
                    _queueDb = null;
                }
            }
        }

        /// <summary>
        /// Flush logs to storage
        /// </summary>
        [ExcludeFromCodeCoverage]
        private async Task LogThreadFunc(CancellationToken ct)
        {
            var pendingLogs = true;
            while (true)
            {
                // After a non-empty pass the wait is zero, so the next batch follows at once;
                // after an empty pass it waits 250 ms. Cancellation during the wait ends the loop.
                var isCanceled = ct.WaitHandle.WaitOne(pendingLogs ? 0 : _timeWaitLogs);
                if (isCanceled)
                    return;
                try
                {
                    if (_queueDb == null)
                        break;
                    var logs = _queueDb.GetCollection<QueuedLogMessage>(_collectionName);
                    // Takes at most _logsPerBatch stored records and groups them per robot. For
                    // example, with a batch size of 100 and 150 records for two robots, this pass
                    // makes up to two sends covering 100 records, and the remaining 50 go in the
                    // next pass.
                    var group = logs.FindAll().Take(_logsPerBatch).GroupBy(logData => logData.RobotKey);
                    pendingLogs = group.Any();
                    if (!pendingLogs)
                    {
                        // The store is only compacted when a pass finds it drained.
                        ShrinkDb();
                        continue;
                    }

                    foreach (var robotMessage in group)
                    {
                        try
                        {
                            // send logs
                            await _loggingFunc(robotMessage.Select(logData => logData.Message), robotMessage.Key, ct);

                            // remove processed logs from local storage
                            var ids = robotMessage.Select(logData => logData.Id).Select(x => (BsonValue)x).ToArray();
                            // Records are deleted only after the send returns; a failed send
                            // leaves them in place to be retried on a later pass.
                            logs.DeleteMany(Query.In("_id", new BsonArray(ids)));
                        }
                        catch (Exception ignored)
                        {
                            Trace.WriteLine("Process robot log messages error: " + ignored);
                        }

                        // might take a while
                        if (ct.IsCancellationRequested)
                            return;
                    }
                }
                catch (Exception err)
                {
                    Trace.WriteLine("Get queue log messages error: " + err);
                }
            }
        }

        private void AddToLocalStorageFunc(CancellationToken ct)
        {
            var waitHandles = new WaitHandle[] { ct.WaitHandle, _signalLogsEvent };
            var isStop = false;
            while (!isStop)
            {
                try
                {
                    var signal = WaitHandle.WaitAny(waitHandles);
                    // On cancellation the loop still drains the in-memory queue once more before
                    // exiting, so messages written before Shutdown reach the store.
                    isStop = signal == 0;
               
                    var msgs = new List<QueuedLogMessage>();
                    while (_logsQueue.TryDequeue(out var logData))
                    { 
                        msgs.Add(new QueuedLogMessage()
                        {
                            RobotKey = logData.RobotKey,
                            Message = logData.Message
                        });
                    }
                    if (msgs.Count == 0)
                        continue;

                    // The insert runs under the same lock as Rebuild and Dispose, so it does not
                    // overlap either.
                    if (_queueDb != null)
                        lock (_syncShrinkDb)
                            _queueDb.GetCollection<QueuedLogMessage>(_collectionName).InsertBulk(msgs);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Insert logs to local storage failed, reason: " + e.Message);
                }
            }
        }

        private void ShrinkDb()
        {
            try
            {
                // Rebuild only runs once the file reaches 100 MB (104,857,600 bytes); smaller
                // files are left as they are.
                if (new FileInfo(_queuePath).Length < 100 * 1024 * 1024)
                    return;

                lock (_syncShrinkDb)
                    _queueDb.Rebuild();
            }
            catch (Exception e)
            {
                Trace.TraceError("Shrink queue database error: " + e);
            }
        }
        
        /// <summary>
        /// Stored shape of one queued message; Id is the document key that DeleteMany matches on.
        /// </summary>
        private class QueuedLogMessage
        {
            public ObjectId Id { get; set; }
            
            public Guid RobotKey { get; set; }

            public string Message { get; set; }
        }
    }
}
