/*
 * Exposes asset create, read, update, delete, search and robot-specific lookup on top of
 * AssetsManager, turning stored assets into DTOs through ModelFactory. Create and update first
 * check per-robot values against RobotsManager. Update and delete are refused for assets whose
 * CanBeDeleted flag is false. FindAll builds one filtered query, counts it, and then sorts and
 * pages it, so the total ignores paging. After a successful update, the asset's name and id are
 * handed to the optional audit provider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Abp.Application.Services.Dto;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Extensions;
using UiPath.Application.Interfaces;
using UiPath.Application.Resources;
using UiPath.Core.Audit.Interfaces;
using UiPath.Core.Exceptions;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Services;
using UiPath.Core.Services.Assets;

namespace UiPath.Application.Services
{
    public class AssetsService : UiPathAppServiceBase, IAssetsService, IAuditedService<long>, ICountStatService
    {
        private readonly AssetsManager _assetsManager;
        private readonly RobotsManager _robotsManager;
        private readonly IAuditorProvider _auditorProvider;

        public AssetsService(AssetsManager assetsManager, RobotsManager robotsManager, IAuditorProvider auditorProvider)
        {
            _assetsManager = assetsManager;
            _robotsManager = robotsManager;
            _auditorProvider = auditorProvider;
        }

        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            var dbAsset = await _assetsManager.GetInstanceAsync(id);
            return ModelFactory.CreateModelFor(dbAsset);
        }

        /// <summary>
        /// Only PerRobot assets are checked: every RobotId in RobotValues must exist, otherwise the
        /// request fails with the missing ids joined by ", ". Assets with any other scope pass with
        /// no checks.
        /// </summary>
        private async Task ValidateAsset(AssetDto assetDto)
        {
            if (assetDto.ValueScope == AssetValueScope.PerRobot)
            {
                var robotId = assetDto.RobotValues.Select(x => x.RobotId);
                var noExistentRobot = await _robotsManager.GetNonExistentEntities(robotId);

                if (noExistentRobot.Any())
                {
                    throw new BadRequestException(L(Messages.NonExistentRobots), string.Join(", ", noExistentRobot));
                }
            }
        }

        public async Task<AssetDto> CreateAsync(AssetDto assetDto)
        {
            await ValidateAsset(assetDto);

            var asset = ModelFactory.Parse(assetDto);
            // New assets are always marked deletable; UpdateAsync and DeleteAsync reject any asset
            // where this flag is false.
            asset.CanBeDeleted = true;

            var dbAsset = await _assetsManager.CreateAsync(asset);
            return ModelFactory.CreateModelFor(dbAsset);
        }

        public async Task UpdateAsync(AssetDto assetDto)
        {
            var dbAsset = await _assetsManager.GetInstanceAsync(assetDto.Id);
            // The protection check runs before validation, so a protected asset is rejected even
            // when the DTO would otherwise be valid.
            if (!dbAsset.CanBeDeleted)
            {
                throw new BadRequestException(L(Messages.AssetCannotBeDeletedChanged));
            }

            await ValidateAsset(assetDto);

            var asset = ModelFactory.Parse(assetDto, dbAsset);
            await _assetsManager.UpdateAsync(asset);
            // Audit info is recorded only after the update call returns, and is skipped when no
            // auditor provider was injected.
            _auditorProvider?.SetCurrentAuditInfo(assetDto.Name, assetDto.Id);
        }

        public async Task DeleteAsync(long id)
        {
            // Loaded with asNoTracking set to false, unlike the other lookups, before the flag
            // check and delete by id.
            var dbAsset = await _assetsManager.GetInstanceAsync(id, asNoTracking: false);
            if (!dbAsset.CanBeDeleted)
            {
                throw new BadRequestException(L(Messages.AssetCannotBeDeletedChanged));
            }

            await _assetsManager.DeleteAsync(id);
        }

        public QueryResult<AssetDto> FindAll(string containsFilter, string sortExpression, bool ascending, int skipCount, int takeCount)
        {
            var unPagedQuery = ApplyFiltering(_assetsManager.FindAll(new[] {
                                                                           "AssetValues",
                                                                           "AssetValues.Robot"}), containsFilter);

            // The count is taken from the filtered query before sorting and paging, so it gives
            // the full match count for the pager. For example, 40 matches with takeCount 10 still
            // report 40.
            var totalEntities = unPagedQuery.Count();
            var assetsList = ApplySorting(unPagedQuery, sortExpression, ascending)
                .ApplyPaging(skipCount, takeCount)
                .ToAssetsList()
                .Select(ModelFactory.CreateModelFor);

            return new QueryResult<AssetDto>(assetsList, totalEntities);
        }

        public RobotAssetDto GetAssetByNameForRobot(string assetName, string robotKey)
        {
            // A null, empty or whitespace-only name or robot key fails at once, before any lookup.
            if (string.IsNullOrWhiteSpace(robotKey) || string.IsNullOrWhiteSpace(assetName))
            {
                throw new BadRequestException(L(Messages.InvalidParameters));
            }

            var dbAsset = _assetsManager.GetAssetByName(assetName);

            if (dbAsset == null)
            {
                throw new NotFoundException(Messages.AssetNameNotValid, assetName);
            }

            // A null result means the asset exists but has no value the factory can give for this
            // robot key, which gets its own not-found message.
            var asset = ModelFactory.CreateRobotAssetModelFor(dbAsset, robotKey);

            if (asset == null)
            {
                throw new NotFoundException(Messages.AssetNotAvailableForRobot, assetName);
            }

            return asset;
        }

        public async Task<long> CountAsync()
        {
            // The count runs synchronously; Task.FromResult only wraps it to fit the async
            // interface.
            return await Task.FromResult(_assetsManager.FindAll().Count());
        }

        public string GetNamePropertyOfDto()
        {
            return ExpressionHelpers.GetPropertyName<AssetDto, string>(dto => dto.Name);
        }

        private static IQueryable<UiAsset> ApplySorting(IQueryable<UiAsset> query, string sortExpression, bool ascending)
        {
            // With no sort expression, results are ordered by Name ascending and the ascending
            // flag is ignored.
            query = string.IsNullOrWhiteSpace(sortExpression)
                ? query.OrderBy(p => p.Name)
                : query.SortBy(sortExpression, ascending);

            return query;
        }

        private static IQueryable<UiAsset> ApplyFiltering(IQueryable<UiAsset> query, string containsFilter)
        {
            if (!string.IsNullOrWhiteSpace(containsFilter))
            {
                // The filter is lowercased once so it matches both lowercased asset names and
                // lowercased value-type names. An asset matches if either its name contains the
                // text or its ValueType is one of the matching enum values.
                containsFilter = containsFilter.ToLower(CultureInfo.InvariantCulture);
                var assetsInt = GetAssetTypesMatchingFilter(containsFilter);
                query = query.Where(ast => ast.Name.ToLower().Contains(containsFilter) || assetsInt.Contains((int)ast.ValueType));
            }
            else
            {
                // With no filter, only assets with a positive Id are kept.
                query = query.Where(cw => cw.Id > 0);
            }

            return query;
        }

        /// <summary>
        /// Finds the AssetValueType members whose lowercased names contain the filter and returns
        /// their integer values. The names are parsed back into enum values, so a filter that
        /// matches two member names yields those two integers. A filter that matches none yields an
        /// empty list, so only name matches remain.
        /// </summary>
        private static List<int> GetAssetTypesMatchingFilter(string odataFilter)
        {
            var matchingTypesString = new List<string>();
            foreach (AssetValueType t in Enum.GetValues(typeof(AssetValueType)))
            {
                string tToString = t.ToString();
                if (tToString.ToLower().Contains(odataFilter))
                {
                    matchingTypesString.Add(tToString);
                }
            }

            var matchingTypesInt = new List<int>();
            foreach (var assetType in matchingTypesString)
            {
                if (Enum.TryParse(assetType, out AssetValueType type))
                {
                    matchingTypesInt.Add((int)type);
                }
            }

            return matchingTypesInt;
        }
    }
}
