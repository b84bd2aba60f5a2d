using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Assets;

namespace UiPath.Core.Services.Assets
{
    /// <summary>
    /// Assets with their per-robot values.
    /// </summary>
    public class AssetsManager : EntityManager<UiAsset>
    {
        public AssetsManager(IUiPathRepository<UiAsset> repository)
            : base(repository)
        {
        }

        /// <summary>
        /// The asset of that name with its values and their robots, or null.
        /// </summary>
        public UiAsset GetAssetByName(string name)
        {
            var asset = FindAll(new[] { "AssetValues", "AssetValues.Robot" }).FirstOrDefault(a => a.Name == name);
            if (asset != null)
            {
                DeserializeComplexValues(asset);
            }

            return asset;
        }

        /// <summary>
        /// The asset with its credentials read (see <see cref="DeserializeComplexValues"/>).
        /// </summary>
        public override async Task<UiAsset> GetInstanceAsync(long id, string[] expandProperties = null, bool asNoTracking = true, bool changeTracking = false)
        {
            var asset = await base.GetInstanceAsync(id, expandProperties, asNoTracking, changeTracking);
            DeserializeComplexValues(asset);
            return asset;
        }

        public override Task<UiAsset> CreateAsync(UiAsset entity)
        {
            SerializeComplexValues(entity);
            return base.CreateAsync(entity);
        }

        public override Task UpdateAsync(UiAsset entity)
        {
            SerializeComplexValues(entity);
            return base.UpdateAsync(entity);
        }

        /// <summary>
        /// Credentials are kept as JSON in Value (the password already encrypted).
        /// </summary>
        private static void SerializeComplexValues(UiAsset asset)
        {
            foreach (var value in asset.AssetValues ?? new List<UiAssetValue>())
            {
                if (value.Credential != null)
                {
                    value.Value = JsonConvert.SerializeObject(value.Credential);
                }
            }
        }

        /// <summary>
        /// Reads the credentials the values keep as JSON in Value.
        /// </summary>
        public static void DeserializeComplexValues(UiAsset asset)
        {
            foreach (var value in asset.AssetValues ?? new List<UiAssetValue>())
            {
                if ((value.ValueType == AssetValueType.Credential || value.ValueType == AssetValueType.External) && !string.IsNullOrEmpty(value.Value))
                {
                    value.Credential = JsonConvert.DeserializeObject<UiEncryptedCredential>(value.Value);
                }
            }
        }
    }
}
