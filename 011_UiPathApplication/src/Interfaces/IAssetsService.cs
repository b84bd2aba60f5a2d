/*
 * Contract for asset CRUD, filtered paging, and asset lookup by name for a robot, plus a
 * multi-type value shape.
 */
using System;
using System.Threading.Tasks;
using UiPath.Application.Dto.Assets;
using UiPath.Core.Model;

namespace UiPath.Application.Interfaces
{
    public interface IAssetsService : IAuditedService<long>, ICountStatService
    {
        Task<AssetDto> CreateAsync(AssetDto entity);

        Task UpdateAsync(AssetDto entity);

        Task DeleteAsync(long id);

        /// <summary>
        /// Paging here takes a filter, a sort expression, a direction and skip/take counts rather
        /// than query options.
        /// </summary>
        QueryResult<AssetDto> FindAll(string containsFilter, string sortExpression, bool ascending, int skipCount, int takeCount);

        RobotAssetDto GetAssetByNameForRobot(string assetName, string robotId);
    }

    /// <summary>
    /// Describes a value that can take several forms; ValueType chooses among the string, bool,
    /// int, credential and key-value members.
    /// </summary>
    public interface IMultiTypeValue
    {
        Core.Model.Assets.AssetValueType ValueType { get; set; }

        string StringValue { get; set; }

        bool BoolValue { get; set; }

        int IntValue { get; set; }

        string Value { get; set; }

        string CredentialUsername { get; set; }

        string CredentialPassword { get; set; }

        System.Collections.Generic.ICollection<Core.Model.Assets.CustomKeyValuePair> KeyValueList { get; set; }
    }
}
