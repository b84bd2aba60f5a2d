/*
 * Application service that reads, creates, hands out, completes and bulk-edits queue items,
 * delegating storage to QueueItemsManager and queue lookups to QueueDefinitionsManager. Creation
 * and fetching resolve the queue definition by name and tag the item with the job currently
 * running for the calling robot, read from the session's robot key. Completing a transaction
 * routes the item to one of three outcomes (failed or retried, re-deferred, successful) and saves
 * it once at the end. Every bulk edit goes through UpdateBulkAsync, which checks row versions,
 * saves each item in its own unit of work and reports failed ids instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.Timing;
using Castle.Core;
using Castle.Core.Internal;
using Newtonsoft.Json;
using System.IO;
using System.Transactions;
using AutoMapper.QueryableExtensions;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Interfaces;
using UiPath.Application.Reports;
using UiPath.Application.Resources;
using UiPath.Core.Exceptions;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;
using UiPath.Core.Model.Query;
using UiPath.Core.Services;
using UiPath.Core.Services.Queues;
using UiPath.Core.Services.Alerts;
using UiPath.Core.Services.Users;
using UiPath.Core.Extensions;
using UiPath.Core.Alerts.Model;

namespace UiPath.Application.Services
{
	public class QueueItemsService : UiPathAppServiceBase, IQueueItemsService
	{
		/// <summary>
		/// Dynamic property keys containing any of these characters are rejected by
		/// ValidateDynamicProperties; for example "a.b" or "x@y" fails, while "a_b" passes.
		/// </summary>
		private static readonly char[] InvalidCharactersInPropertyNames = { ':', '.', '@' };

		private readonly QueueItemsManager _queueItemsManager;

		private readonly QueueDefinitionsManager _queueDefinitionsManager;

		private readonly AlertsManager _alertsManager;

		private readonly RobotsManager _robotsManager;

		private readonly JobsManager _jobsManager;

		private readonly UserManager _userManager;

		public QueueItemsService(
			QueueItemsManager queueItemsManager,
			QueueDefinitionsManager queueDefinitionsManager,
			RobotsManager robotsManager,
			AlertsManager alertsManager,
			UserManager userManager,
			JobsManager jobsManager)
		{
			_queueItemsManager = queueItemsManager;
			_queueDefinitionsManager = queueDefinitionsManager;
			_alertsManager = alertsManager;
			_robotsManager = robotsManager;
			_userManager = userManager;
			_jobsManager = jobsManager;
		}

		public async Task<QueueItemDto> GetInstanceAsync(long key)
		{
			// The organization unit scope applies only to this lookup and is released when the
			// using block disposes it.
			using (UnitOfWorkManager.Current.SetOrganizationUnitId())
			{
				// The Robot navigation is requested by name so that it is loaded together with the
				// item.
				var queueItem =
					await _queueItemsManager.GetInstanceAsync(key, new[] { nameof(UiQueueItem.Robot) }, true);

				return ModelFactory.CreateModelFor(queueItem);
			}
		}

		public async Task<QueryResult<QueueItemDto>> FindAllAsync(
			IQueryOptions<QueueItemDto, long> queryOptions,
			CancellationToken cancellationToken)
		{
			// Builds a projected, not yet executed query, expanding only the navigation properties
			// that the query options ask for.
			var items = _queueItemsManager.FindAll().ProjectTo<QueueItemDto>(null, queryOptions.GetExpandProperties());
			var query = items.AsQueryable();

			// Without a client ordering, the newest ids come first, so the paged list query has a
			// defined order.
			if (!queryOptions.HasOrderByQueryOption())
			{
				query = query.OrderByDescending(qi => qi.Id);
			}

			// The list and the total count are run as two separate queries over the same base
			// query.
			var dtos = await _queueItemsManager.ExecuteQueryAsync(queryOptions.GetListQuery(query), cancellationToken);
			var count = await _queueItemsManager.GetCountAsync(queryOptions.GetCountQuery(query), cancellationToken);

			// JSON columns are turned into objects only after the query has run; a null column
			// leaves the matching object property unset.
			dtos.ForEach(dto =>
			{
				if (dto.SpecificData != null)
				{
					dto.SpecificContent = JsonConvert.DeserializeObject<QueueItemSpecificContent>(dto.SpecificData);
				}

				if (dto.OutputData != null)
				{
					dto.Output = JsonConvert.DeserializeObject<QueueItemOutput>(dto.OutputData);
				}

				if (dto.StartProcessing.HasValue)
				{
					dto.StartProcessing = Clock.Normalize(dto.StartProcessing.Value);
				}

				if (dto.EndProcessing.HasValue)
				{
					dto.EndProcessing = Clock.Normalize(dto.EndProcessing.Value);
				}
			});

			return new QueryResult<QueueItemDto>(dtos, count);
		}

		public async Task<IEnumerable<QueueItemDto>> GetAncestorsAsync(
			long key,
			IQueryOptions<QueueItemDto, long> queryOptions,
			CancellationToken cancellationToken)
		{
			// Disabling the soft-delete filter lets deleted items still appear among the
			// ancestors; the filter comes back when the using block ends.
			using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.SoftDelete))
			{
				var ancestor = await _queueItemsManager.GetAncestorsAsync(key);
				var query = ancestor.ProjectTo<QueueItemDto>(null, queryOptions.GetExpandProperties());
				return await _queueItemsManager.ExecuteQueryAsync(queryOptions.GetListQuery(query), cancellationToken);
			}
		}


		public async Task DeleteAsync(long key)
		{
			await _queueItemsManager.DeleteAsync(key);
		}

		public async Task SetTransactionProgressAsync(long queueItemId, string progress)
		{
			// A status other than InProgress is rejected with BadRequest. Progress is stored
			// exactly as given, including null.
			var queueItem = await _queueItemsManager.GetInstanceAsync(queueItemId, null, false);

			if (queueItem.Status != ProcessingStatus.InProgress)
			{
				throw new BadRequestException(L(Messages.QueueItemInvalidStatusForProgressUpdate));
			}

			queueItem.Progress = progress;
			await _queueItemsManager.UpdateAsync(queueItem);
		}

		public async Task<QueueItemDto> CreateNextItem(
			QueueItemDataDto queueItemData,
			Guid robotKey = default(Guid),
			bool isMarkedForProcessing = false)
		{
			// The queue is resolved by name first, so an unknown name throws NotFound before
			// anything is validated or written.
			var queueDef = await _queueDefinitionsManager.GetByNameAsync(queueItemData.Name);

			if (queueDef == null)
			{
				throw new NotFoundException(L(Messages.EntityDoesNotExist, queueItemData.Name));
			}

			if (queueItemData.SpecificContent?.DynamicProperties != null)
			{
				// Invalid property keys throw here, before the item is built or saved.
				ValidateDynamicProperties(queueItemData.SpecificContent.DynamicProperties);
			}

			// The creator job is whatever job is running for the session's robot; when there is
			// none, CreatorJobId stays null.
			var runningJob = await _jobsManager.GetRunningJobByRobotKeyAsync(AbpSession.GetRobotKey());
			var newQueueItem = new UiQueueItem
			{
				QueueDefinitionId = queueDef.Id,
				Key = Guid.NewGuid(),
				Reference = queueItemData.Reference?.Trim(),
				RetryNumber = 0,
				Priority = queueItemData.Priority,
				DeferDate = queueItemData.DeferDate,
				DueDate = queueItemData.DueDate,
				HasDueDate = queueItemData.DueDate.HasValue,
				SpecificData = JsonConvert.SerializeObject(queueItemData.SpecificContent),
				CreatorJobId = runningJob?.Id
			};

			// An item marked for processing is created already InProgress and assigned to the
			// robot with the given key. SingleOrDefault leaves RobotId null when no robot matches
			// and throws if more than one does.
			if (isMarkedForProcessing)
			{
				newQueueItem.Status = ProcessingStatus.InProgress;
				newQueueItem.RobotId = _robotsManager.FindAll(null, true).SingleOrDefault(r => r.Key == robotKey.ToString())?.Id;
				newQueueItem.StartProcessing = Clock.Now;
				newQueueItem.ExecutorJobId = runningJob?.Id;
			}
			else
			{
				newQueueItem.Status = ProcessingStatus.New;
			}

			newQueueItem = await _queueItemsManager.CreateAsync(newQueueItem);

			return ModelFactory.CreateModelFor(newQueueItem);
		}

		public async Task<QueueItemDto> GetNextItemAsync(string queueName, Guid robotInstance)
		{
			var queueDefinition = await _queueDefinitionsManager.GetByNameAsync(queueName);

			if (queueDefinition == null)
			{
				throw new NotFoundException(L(Messages.EntityDoesNotExist, queueName));
			}

			var runningJob = await _jobsManager.GetRunningJobByRobotKeyAsync(AbpSession.GetRobotKey());
			var item = await _queueItemsManager.GetNextItemAsync(queueDefinition, robotInstance, runningJob?.Id);

			// An empty queue yields null instead of an exception.
			return item == null ? null : ModelFactory.CreateModelFor(item);
		}

		public async Task<bool> SetProcessingStatusAsync(long queueItemId, TransactionResultDto result)
		{
			// Metadata is loaded because the failure path reads MaxNumberOfRetries from it.
			var queueItem = await _queueItemsManager.GetInstanceAsync(queueItemId, new[] { nameof(UiQueueItem.Metadata) }, true);

			// Only items that have started processing can be completed.
			if (!queueItem.StartProcessing.HasValue)
			{
				throw new BadRequestException(L(Messages.QueueItemNotProcessedYet));
			}

			var queueDefinition = await _queueDefinitionsManager.GetInstanceAsync(queueItem.QueueDefinitionId, null, true);

			queueItem.EndProcessing = Clock.Now;
			// The attempt duration is truncated to whole seconds and added to any earlier
			// attempts; for example, a start at 10:00:00 and an end at 10:01:30.7 adds 90.
			queueItem.SecondsInPreviousAttempts +=
				(int)(queueItem.EndProcessing.Value - queueItem.StartProcessing.Value).TotalSeconds;

			// The failure path runs only when IsSuccessful is false and an exception is supplied.
			// Otherwise, any new defer or due date sends the item back to the queue, and with
			// neither the item is marked successful.
			if (!result.IsSuccessful && result.ProcessingException != null)
			{
				await SetStatusFailedAsync(queueItem, queueDefinition, result.ProcessingException);
			}
			else if (result.DeferDate.HasValue || result.DueDate.HasValue)
			{
				UpdateDatePriority(queueItem, result.DeferDate, result.DueDate);
			}
			else
			{
				SetStatusSuccessful(queueItem, result.Output);
			}

			try
			{
				// Progress is overwritten with the result's value, even when that value is null.
				// Save errors are logged and rethrown, so true means the update was persisted.
				queueItem.Progress = result.Progress;
				await _queueItemsManager.UpdateAsync(queueItem);
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex.GetBaseException());
				throw;
			}
		}

		private void SetStatusSuccessful(UiQueueItem queueItem, QueueItemOutput output)
		{
			// Output keys are checked before the status changes, so a bad key throws before the
			// caller saves anything.
			if (output?.DynamicProperties != null)
			{
				ValidateDynamicProperties(output.DynamicProperties);
			}

			queueItem.Status = ProcessingStatus.Successful;

			if (output != null)
			{
				queueItem.Output = JsonConvert.SerializeObject(output);
			}
		}

		private async Task SetStatusFailedAsync(
			UiQueueItem queueItem,
			UiQueueDefinition queueDefinition,
			ProcessingExceptionDto processingExceptionDto)
		{
			// Exception details are persisted first, in their own update; the final status set
			// below is saved later by the caller's UpdateAsync. A missing creation time defaults
			// to the current UTC time.
			queueItem.ProcessingExceptionType = processingExceptionDto.Type;
			queueItem.ProcessingExceptionReason = processingExceptionDto.Reason;
			queueItem.ProcessingExceptionDetails = processingExceptionDto.Details;
			queueItem.ProcessingExceptionCreationTime = processingExceptionDto.CreationTime ?? DateTime.UtcNow;
			queueItem.ProcessingExceptionAssociatedImageFilePath = processingExceptionDto.AssociatedImageFilePath;

			await _queueItemsManager.UpdateAsync(queueItem);

			var runningJob = await _jobsManager.GetRunningJobByRobotKeyAsync(AbpSession.GetRobotKey());

			// An automatic retry needs an application exception, a queue that accepts retries, and
			// retries left. With MaxNumberOfRetries 2, RetryNumber 0 and 1 are retried and 2
			// fails.
			if (processingExceptionDto.Type == ProcessingExceptionType.ApplicationException
				&& queueDefinition.AcceptAutomaticallyRetry
				&& queueItem.RetryNumber < queueItem.Metadata.MaxNumberOfRetries)
			{
				queueItem.Status = ProcessingStatus.Retried;
				await _queueItemsManager.ResubmitItem(queueItem, runningJob?.Id);
			}
			else
			{
				queueItem.Status = ProcessingStatus.Failed;

				var definition = await _queueDefinitionsManager.GetInstanceAsync(queueItem.QueueDefinitionId, null, true);

				// The failure alert is published for the item's tenant and organization unit.
				// ReportingTime relies on EndProcessing, which the caller set before this method
				// ran.
				await _alertsManager.PublishAsync(new QueueTransactionStatusNotificationData
				{
					ItemKey = queueItem.Key.ToString(),
					ProcessingExceptionType = queueItem.ExceptionType,
					ProcessingExceptionTypeValue = queueItem.ProcessingExceptionType.Value,
					QueueItemId = queueItem.Id,
					QueueId = definition.Id,
					QueueName = definition.Name,
					RobotId = queueItem.RobotId,
					RobotName = queueItem.Robot?.Name,
					ReportingTime = queueItem.EndProcessing.Value,
					Details = queueItem.ProcessingExceptionDetails,
					Reason = queueItem.ProcessingExceptionReason,
					AssociatedImageFilePath = queueItem.ProcessingExceptionAssociatedImageFilePath
				}, queueItem.TenantId, queueItem.OrganizationUnitId);
			}
		}

		/// <summary>
		/// Only the dates that were provided change; a due date also raises HasDueDate. The item
		/// returns to New with its timestamps and robot cleared, so it can be fetched again, while
		/// SecondsInPreviousAttempts keeps the time already spent.
		/// </summary>
		private void UpdateDatePriority(UiQueueItem queueItem, DateTime? deferDate, DateTime? dueDate)
		{
			if (deferDate.HasValue)
			{
				queueItem.DeferDate = deferDate.Value;
			}

			if (dueDate.HasValue)
			{
				queueItem.DueDate = dueDate.Value;
				queueItem.HasDueDate = true;
			}

			queueItem.Status = ProcessingStatus.New;
			queueItem.StartProcessing = null;
			queueItem.EndProcessing = null;
			queueItem.RobotId = null;
		}

		private async Task ResubmitItemsAsync(IEnumerable<UiQueueItem> queueItems)
		{
			var runningJob = await _jobsManager.GetRunningJobByRobotKeyAsync(AbpSession.GetRobotKey());

			// Items are resubmitted one at a time, each tagged with the caller's running job.
			foreach (var queueItem in queueItems)
			{
				await _queueItemsManager.ResubmitItem(queueItem, runningJob?.Id);
			}
		}

		public Task<BulkOperationResponseDto<long>> UpdateStatusBulkAsync(IEnumerable<LongVersionedEntity> entities, ProcessingStatus status)
		{
			return UpdateBulkAsync(
				entities,
				item =>
				{
					// Items whose transition CanUpdateItemStatus refuses are left unchanged and
					// reported as not applicable.
					if (!_queueItemsManager.CanUpdateItemStatus(item, status))
					{
						return false;
					}

					item.Status = status;
					return true;
				});
		}

		public Task<BulkOperationResponseDto<long>> UpdateReviewStatusBulkAsync(
			IEnumerable<LongVersionedEntity> entities, 
			Core.Model.ReviewStatus reviewStatus)
		{
			// Every item accepts the review status. After saving, the items that were not counted
			// as failed are resubmitted, but only for RejectedForReprocessing.
			return UpdateBulkAsync(
				entities,
				item =>
				{
					item.ReviewStatus = reviewStatus;
					return true;
				},
				async items =>
				{
					if (reviewStatus == Core.Model.ReviewStatus.RejectedForReprocessing)
					{
						await ResubmitItemsAsync(items);
					}
				});
		}

		public async Task<BulkOperationResponseDto<long>> UpdateReviewerBulkAsync(
			IEnumerable<LongVersionedEntity> entities,
			long? reviewerUserId)
		{
			// A null reviewer clears the assignment and skips the permission check. A reviewer id
			// without Transactions.Edit throws NotFound.
			if (reviewerUserId.HasValue && _userManager.GetUserWithPermissionById(
				    "Transactions.Edit", reviewerUserId.Value) == null)
			{
				throw new NotFoundException(L(Messages.UserWithPermissionNotExists,
					"Transactions.Edit"));
			}

			var ids = entities.Select(i => i.Id).ToList();

			// Any requested item that is neither Failed nor Abandoned rejects the whole request
			// with a conflict listing those ids, before anything is written.
			var query = _queueItemsManager.FindAll().Where(qi => ids.Contains(qi.Id))
				.Where(qi => qi.Status != ProcessingStatus.Failed)
				.Where(qi => qi.Status != ProcessingStatus.Abandoned)
				.Select(qi => qi.Id);

			var result = await _queueItemsManager.ExecuteQueryAsync(query);

			if (result.Any())
			{
				throw new BusinessConflictException(ErrorCode.InvalidReviewableStatus,
					L(Messages.InvalidReviewableStatus),
					result);
			}

			return await UpdateBulkAsync(
				entities,
				item =>
				{
					item.ReviewerUserId = reviewerUserId;
					return true;
				});
		}

		public async Task Export(
			IExportWriter<QueueItemReportableDto> exportWriter,
			IQueryOptions<QueueItemReportableDto, long> queryOptions,
			Stream stream,
			CancellationToken cancellationToken)
		{
			// The builder runs the export query and writes rows through exportWriter into the
			// caller's stream.
			var exportBuilder =
				new ExportBuilder<UiQueueItem, QueueItemReportableDto>(_queueItemsManager, exportWriter, Logger, true);

			await exportBuilder.Export(queryOptions, stream, cancellationToken);
		}

		public async Task<BulkOperationResponseDto<long>> UpdateBulkAsync(
			IEnumerable<LongVersionedEntity> entities,
			Func<UiQueueItem, bool> updateAction,
			Func<IEnumerable<UiQueueItem>, Task> successFunc = null,
			Func<IEnumerable<UiQueueItem>, Task> failedFunc = null)
		{
			// All requested items are loaded with one query. Ids with no matching row are neither
			// updated nor reported.
			var ids = entities.Select(i => i.Id).ToList();

			var query = _queueItemsManager.FindAll().Where(qi => ids.Contains(qi.Id));
			var queueItems = await _queueItemsManager.ExecuteQueryAsync(query);

			// A row version that differs byte for byte from the stored one means the item changed
			// after the client read it. Such items are marked failed and never passed to
			// updateAction.
			var failedItemIds = queueItems
				.Where(qi => entities.Any(i => i.Id == qi.Id && !i.RowVersion.SequenceEqual(qi.RowVersion)))
				.Select(qi => qi.Id)
				.ToList();

			var validQueueItems = queueItems.Where(qi => !failedItemIds.Contains(qi.Id)).ToList();

			var idsOfItemsNotApplicableForUpdate = new List<long>();

			foreach (var item in validQueueItems)
			{
				var isApplicable = updateAction(item);

				if (!isApplicable)
				{
					idsOfItemsNotApplicableForUpdate.Add(item.Id);
					continue;
				}

				// Each item is saved in a new transaction, so a failing save rolls back only that
				// item and is recorded under the concurrency reason.
				using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
				{
					try
					{
						await _queueItemsManager.UpdateAsync(item);
						await UnitOfWorkManager.Current.SaveChangesAsync();
						await uow.CompleteAsync();
					}
					catch (Exception)
					{
						failedItemIds.Add(item.Id);
					}
				}
			}

			// Successful items are everything not marked failed, so this set also includes items
			// that updateAction declined.
			var successfulItems = queueItems.Where(qi => !failedItemIds.Contains(qi.Id));
			var failedItems = queueItems.Where(qi => failedItemIds.Contains(qi.Id));

			if (successFunc != null && successfulItems.Any())
			{
				await successFunc(successfulItems);
			}

			if (failedFunc != null && failedItems.Any())
			{
				await failedFunc(failedItems);
			}

			// Success stays true even when some items fail. For example, with three ids, one stale
			// row version and one declined item, FailedItems holds both ids and the message lists
			// both reasons.
			var response = new BulkOperationResponseDto<long> { Success = true };

			if (failedItemIds.Any() || idsOfItemsNotApplicableForUpdate.Any())
			{
				var reasonMessages = new List<string>();
				var ids2Fail = new List<long>();

				if (failedItemIds.Any())
				{
					reasonMessages.Add(Messages.OptimisticConcurrencyUpdateError);
					ids2Fail.AddRange(failedItemIds);
				}

				if (idsOfItemsNotApplicableForUpdate.Any())
				{
					reasonMessages.Add(Messages.NewStatusNotApplicableUpdateError);
					ids2Fail.AddRange(idsOfItemsNotApplicableForUpdate);
				}

				response.Message = $"{Messages.BulkUpdateFailedGenericError} Reason(s): {string.Join("; ", reasonMessages)}.";
				response.FailedItems = ids2Fail;
			}

			return response;
		}

		

		/// <summary>
		/// Throws on the first key containing a forbidden character and never inspects values; an
		/// empty dictionary passes.
		/// </summary>
		private static void ValidateDynamicProperties(IDictionary<string, object> dynamicProperties)
		{
			dynamicProperties.Keys.ToList().ForEach(key =>
			{
				if (key.IndexOfAny(InvalidCharactersInPropertyNames) >= 0)
				{
					throw new BadRequestException(L(Messages.InvalidQueueItemPropertyKey));
				}
			});
		}
	}
}
