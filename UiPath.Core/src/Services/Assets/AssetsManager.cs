using System.Linq;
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
            return FindAll(new[] { "AssetValues", "AssetValues.Robot" }).FirstOrDefault(a => a.Name == name);
        }
    }
}
