/*
 * Rebuilds an asset's audit details from a batch of audit-log rows so old and new asset values can
 * be shown side by side. BuildLogDetails makes sure the batch has an asset row, taking the latest
 * logged one by asset id when only value rows changed. BuildAssetDto then turns each batch into an
 * AssetDto with its values, collecting the robot ids of per-robot assets into one shared set.
 * Robot names are looked up in a single query, soft-deleted robots included, and written into both
 * DTOs. The serialized pair goes into the asset row's CustomData, and value rows are left out of
 * the returned list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Dto.Factory;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Model.Audit;
using UiPath.Core.Services;
using UiPath.Core.Services.Assets;
using UiPath.Core.Services.Audit;

namespace UiPath.Application.Dto.Mappings.Audit
{
    public class AuditDetailsAssetMapper : DomainServiceBase
    {
        private readonly IUiPathRepository<UiRobot> _robotsRepository;
        private readonly AuditLogEntitiesManager _auditLogEntitiesManager;

        public AuditDetailsAssetMapper(
            IUiPathRepository<UiRobot> robotsRepository, AuditLogEntitiesManager auditLogEntitiesManager)
        {
            _robotsRepository = robotsRepository;
            _auditLogEntitiesManager = auditLogEntitiesManager;
        }

        public List<AuditLogEntityDto> BuildLogDetails(
            List<AuditLogEntityDto> auditLogs, List<AuditLogEntityDto> previousAuditLogsEntities)
        {
            // Filled by both BuildAssetDto calls, so old and new robot names come from one query.
            var _robotIds = new HashSet<long>();
            
            var uiAsset = auditLogs.FirstOrDefault(x => x.EntityName == "UiAsset");

            // Only value rows changed: the latest logged asset row is used, marked Create, and
            // added to the batch so BuildAssetDto finds an asset.
            if (uiAsset == null)
            {
                uiAsset = GetUiAsset(auditLogs);

                uiAsset.Action = AuditAction.Create;
                auditLogs.Add(uiAsset);
                
                // Added to the previous batch too, so the old values are built on the same asset
                // row with the earlier value rows.
                previousAuditLogsEntities?.Add(uiAsset);
            }

            AssetDto oldValues = null;

            if (previousAuditLogsEntities != null)
            {
                oldValues = BuildAssetDto(previousAuditLogsEntities, _robotIds);
            }

            var values = BuildAssetDto(auditLogs, _robotIds);

            if (_robotIds.Any())
            {
                // Soft-delete filtering is off so robots deleted since the change still resolve to
                // a name; otherwise the dictionary lookups below would throw KeyNotFoundException.
                using (UnitOfWorkManager.Current.DisableFilter("SoftDelete"))
                {
                    var robotDict = _robotsRepository.GetAll()
                        .Where(x => _robotIds.Contains(x.Id))
                        .Select(x => new
                        {
                            x.Id,
                            Value = x.Name
                        }).ToDictionary(pair => pair.Id, pair => pair.Value);
                    
                    if (oldValues != null)
                    {
                        foreach (var robotValue in oldValues.RobotValues)
                        {
                            robotValue.RobotName = robotDict[robotValue.RobotId];
                        }
                    }

                    foreach (var robotValue in values.RobotValues)
                    {
                        robotValue.RobotName = robotDict[robotValue.RobotId];
                    }
                }
            }

            // Stored on the asset row; a null OldValues is left out of the JSON because Serialize
            // ignores nulls.
            uiAsset.CustomData = new AuditDetailsViewModel<AssetDto> { Values = values, OldValues = oldValues }.Serialize();

            // Value rows now live inside the asset row's details, so only the other rows are
            // returned.
            return auditLogs.Where(x => x.EntityName != "UiAssetValue").ToList();
        }

        private AssetDto BuildAssetDto(
            List<AuditLogEntityDto> previousAuditLogsEntities,
            HashSet<long> robotIds)
        {
            var auditEntity =
                previousAuditLogsEntities.FirstOrDefault(x => x.EntityName == "UiAsset");

            if (auditEntity is null)
            {
                return null;
            }

            var asset = AuditDetailsMapper.ToEntity<UiAsset>(auditEntity.CustomData);

            var uiAssetValues =previousAuditLogsEntities
                .Where(x => x.EntityName == "UiAssetValue")
                .ToList();

            // For a live asset, deleted value rows are dropped so only the remaining values show;
            // when the asset itself was deleted, all its values are kept to show what was removed.
            if (auditEntity.Action != AuditAction.Delete)
            {
                uiAssetValues = uiAssetValues.Where(x => x.Action != AuditAction.Delete).ToList();
            }

            asset.AssetValues = uiAssetValues.Select(x => AuditDetailsMapper.ToEntity<UiAssetValue>(x.CustomData)).ToList();
            
            // Only per-robot assets contribute robot ids, and values without a RobotId are
            // skipped.
            if (asset.ValueScope == AssetValueScope.PerRobot)
            {
                foreach (var robotId in asset.AssetValues.Where(x => x.RobotId.HasValue)
                    .Select(x => x.RobotId))
                {
                    robotIds.Add(robotId.Value);
                }
            }
            
            AssetsManager.DeserializeComplexValues(asset);
            
            return AuditDetailsMapper.ToDto<UiAsset, AssetDto>(asset);
        }

        private AuditLogEntityDto GetUiAsset(IList<AuditLogEntityDto> assetValues)
        {
            // AssetId is read from the first value row's JSON; this throws if the batch is empty,
            // the key is missing or the text is not a number.
            var customData = assetValues.First().CustomData;
            var assetId = long.Parse(JsonConvert.DeserializeObject<Dictionary<string, string>>(customData)["AssetId"]);

            // The highest Id is taken as the latest logged state of that asset.
            var uiAsset = _auditLogEntitiesManager.FindAll()
                .Where(x => x.EntityId == assetId && x.EntityName == "UiAsset")
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();

            return ModelFactory.CreateModelFor(uiAsset);
        }
    }
}
