/*
 * Stores queue items and hands the next pending item of a queue to a robot. GetNextItemAsync
 * claims an item with a locking SQL batch, reruns that batch after a deadlock, and then loads the
 * claimed item with its details through GetAsync. ResubmitItem inserts a fresh New copy of an item
 * for another attempt. GetAncestorsAsync lists every item that shares an item's Key, and
 * UpdateUncompletedItems hands stalled items to a stored procedure.
 */
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFramework;
using Castle.Core.Logging;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;

namespace UiPath.EntityFramework.Repositories
{
	public class QueueItemsRepository : UiPathRepositoryBase<UiQueueItem>, IQueueItemsRepository
	{
		private IUnitOfWorkManager _unitOfWorkManager { get; set; }

		public QueueItemsRepository(
			IDbContextProvider<UiPathDbContext> dbContextProvider,
			IUnitOfWorkManager unitOfWorkManager)
			: base(dbContextProvider)
		{
			_unitOfWorkManager = unitOfWorkManager;
		}

		public async Task<UiQueueItem> GetNextItemAsync(UiQueueDefinition queueDefinition, Guid robotKey, long? jobId)
		{		
			// The unit of work suppresses any ambient transaction. The claim is therefore
			// committed by the batch's own BEGIN TRAN and COMMIT rather than held open by a
			// caller's transaction.
			using (var uow = _unitOfWorkManager.Begin(
				new UnitOfWorkOptions
					{ Scope = System.Transactions.TransactionScopeOption.Suppress })
				)
			{
				try
				{
					// The "D" format gives the hyphenated 36-character form, which is compared as
					// a string with the robot's Key column.
					var robotKeyString = robotKey.ToString("D");
					var robot = await Context.Robots.FirstOrDefaultAsync(r => r.Key == robotKeyString);

					// string.Format fills {0} to {7} with parameter names or integer status codes,
					// so only the ids travel as SQL parameters. ROWLOCK with READPAST makes
					// concurrent callers skip rows that another session has locked instead of
					// waiting for them. Candidates are ordered with due-dated items first, then by
					// ascending Priority, DueDate and Id. If another session takes the chosen row
					// between the EXISTS check and the UPDATE, nothing reaches @id and the WHILE
					// tries again with a fresh time. The loop ends once an id is captured or no
					// New, undeferred item remains.
					var getNextItemQuery = string.Format(
						@"
                        BEGIN TRY
                            BEGIN TRAN;
                            SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                            DECLARE @id TABLE(Id BIGINT);
                            DECLARE @date DATETIME = GETUTCDATE();
                        
                            WHILE (
                                NOT EXISTS
                                    (SELECT TOP(1) 1 from @id)
                                AND EXISTS 
                                    (SELECT TOP(1) 1
                                    FROM QueueItems WITH (ROWLOCK, READPAST, INDEX(IX_QueueItems_GetNextItem))
                                    WHERE QueueDefinitionId = {0}
                                        AND Status = {1}
                                        AND (DeferDate IS NULL OR DeferDate < @date)))
                            BEGIN
                                WITH CTE AS (
                                    SELECT TOP(1) Id, Status, RobotId, StartProcessing, ExecutorJobId
                                    FROM QueueItems WITH (ROWLOCK, READPAST, INDEX(IX_QueueItems_GetNextItem))
                                    WHERE QueueDefinitionId = {2}
                                        AND Status = {3}
                                        AND (DeferDate IS NULL OR DeferDate < @date)
                                    ORDER BY
                                        HasDueDate DESC, 
                                        Priority, 
                                        DueDate, 
                                        Id)
                                UPDATE CTE
                                SET Status = {4},
                                    RobotId = {5},
                                    StartProcessing = CASE Status WHEN {6} THEN @date ELSE StartProcessing END,
                                    ExecutorJobId = {7}
                                OUTPUT INSERTED.Id INTO @id;

                                SET @date = GETUTCDATE();
                            END

                            SELECT TOP(1) * FROM @id;

                            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                            COMMIT TRAN;
                        END TRY
                        BEGIN CATCH
                            IF (@@TRANCOUNT > 0)
    	                        ROLLBACK TRAN;
    
                            DECLARE @ErrMsg nvarchar(4000), @ErrSeverity int;
                            SELECT @ErrMsg = ERROR_MESSAGE(), @ErrSeverity = ERROR_SEVERITY();
    
                            RAISERROR(@ErrMsg, @ErrSeverity, 1);
                        END CATCH
                        ",
						"@queueDefinitionId",
						(int)ProcessingStatus.New,
						"@queueDefinitionId",
						(int)ProcessingStatus.New,
						(int)ProcessingStatus.InProgress,
						"@robotId",
						(int)ProcessingStatus.New,
						"@jobId");

					long? queueItemId = default(long?);
					// A deadlock (error 1205) leaves queueItemId null, so the loop reruns the
					// whole batch. Any other SQL error is rethrown.
					while (!queueItemId.HasValue)
					{
						try
						{
							// A null jobId is sent as DBNull, so the claimed item's ExecutorJobId
							// becomes NULL.
							queueItemId = await Context.Database.SqlQuery<long?>(
								getNextItemQuery,
								new SqlParameter("@queueDefinitionId", System.Data.SqlDbType.BigInt) { Value = queueDefinition.Id },
								new SqlParameter("@robotId", System.Data.SqlDbType.BigInt) { Value = robot.Id },
								new SqlParameter("@jobId", System.Data.SqlDbType.BigInt) { Value = jobId.HasValue ? (object)jobId.Value : DBNull.Value })
								.FirstOrDefaultAsync();

							// An empty result means no New, undeferred item was found, so the
							// caller gets null.
							if (!queueItemId.HasValue)
								return null;
						}
						catch (SqlException sqlException)
						{
							if (sqlException.Number != 1205) //1205 is a deadlock exception
								throw;
						}
					}
					var queueItem = await GetAsync(queueItemId.Value, includeDetails: true);
					// The robot read at the start is set on the returned item.
					queueItem.Robot = robot;

					return queueItem;
				}
				catch (Exception)
				{
					throw;
				}
			}
		}	

		/// <summary>
		/// The item, with its robot and queue when details are asked for; throws NotFoundException
		/// when no item has the id.
		/// </summary>
		public Task<UiQueueItem> GetAsync(long id, bool includeDetails)
		{
			return GetAsync(id, includeDetails ? new[] { nameof(UiQueueItem.Robot), nameof(UiQueueItem.Metadata) } : null, true);
		}

		public async Task<UiQueueItem> ResubmitItem(UiQueueItem item, long? jobId)
		{
			// The copy keeps the item's Key, data and scheduling fields, and AncestorId points at
			// the old item. RetryNumber goes up by one, so an item on retry 2 yields a New item on
			// retry 3. HasDueDate is recomputed from DueDate.
			var newItem = new UiQueueItem
			{
				AncestorId = item.Id,
				QueueDefinitionId = item.QueueDefinitionId,
				RetryNumber = item.RetryNumber + 1,
				SpecificData = item.SpecificData,
				DueDate = item.DueDate,
				HasDueDate = item.DueDate.HasValue,
				DeferDate = item.DeferDate,
				Priority = item.Priority,
				SecondsInPreviousAttempts = item.SecondsInPreviousAttempts,
				Status = ProcessingStatus.New,
				Key = item.Key,
				Reference = item.Reference,
				TenantId = item.TenantId,
				OrganizationUnitId = item.OrganizationUnitId,
				Progress = item.Progress,
				CreatorJobId = jobId
			};

			await InsertAsync(newItem);
			// Saving here writes the new row before the method returns it.
			await Context.SaveChangesAsync();

			return newItem;
		}

		/// <summary>
		/// Returns the history of a queue item occurences via ancestor id
		/// </summary>
		/// <param name="queueItemId">The id of the item.</param>
		/// <returns>The list of ancestors of the queue item.</returns>
		public async Task<IQueryable<UiQueueItem>> GetAncestorsAsync(long queueItemId)
		{
			var item = await GetAsync(queueItemId);

			// The match is on Key rather than AncestorId, so every attempt comes back, the given
			// item included. The result is a deferred query with Robot included.
			return GetAll().Where(i => i.Key == item.Key).Include(i => i.Robot);
		}

		/// <summary>
		/// Updates items that have been assigned to a robot but don't have the Progress field updated
		/// </summary>
		/// <param name="inProgressMaxTime">The maximum time due </param>
		public async Task UpdateUncompletedItems(int inProgressMaxTime)
		{
			try
			{
				var inProgressMaxTimeParam = new SqlParameter("@InProgressMaxTime", System.Data.SqlDbType.Int) { Value = inProgressMaxTime };
				var procedureName = "dbo.spUpdateUncompletedItems";

				// The command text becomes "dbo.spUpdateUncompletedItems @InProgressMaxTime", and
				// the value is sent as a typed Int parameter.
				await Context.Database.ExecuteSqlCommandAsync(
					$"{procedureName} {inProgressMaxTimeParam.ParameterName}",
					inProgressMaxTimeParam);
			}
			catch (Exception)
			{
				throw;
			}
		}

		private static string GetSqlToExecute(string procedureName, params SqlParameter[] sqlParams)
		{
			var sqlStringBuilder = new System.Text.StringBuilder(procedureName);

			if (sqlParams != null)
				sqlStringBuilder.Append(" ").Append(String.Join(",", sqlParams.Select(s => s.ParameterName)));

			return sqlStringBuilder.ToString();
		}
	}
}
