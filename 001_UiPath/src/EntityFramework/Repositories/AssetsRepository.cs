using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Abp.EntityFramework;
using UiPath.Core.Model.Assets;

namespace UiPath.EntityFramework.Repositories
{
    /// <summary>
    /// Asset repository that saves an asset together with its values: values missing from the
    /// incoming asset are deleted, matching ones (by Id) updated and new ones added.
    /// </summary>
    public class AssetsRepository : UiPathRepositoryBase<UiAsset>
    {
        public AssetsRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public override UiAsset Update(UiAsset newAsset)
        {
            var dbAsset = Table.Include(a => a.AssetValues).FirstOrDefault(a => a.Id == newAsset.Id);
            return UpdateWithValues(newAsset, dbAsset);
        }

        public override async Task<UiAsset> UpdateAsync(UiAsset newAsset)
        {
            var dbAsset = await Table.Include(a => a.AssetValues).FirstOrDefaultAsync(a => a.Id == newAsset.Id);
            return UpdateWithValues(newAsset, dbAsset);
        }

        /// <summary>
        /// With no stored asset of that id the asset is attached as modified, like the base update.
        /// </summary>
        private UiAsset UpdateWithValues(UiAsset newAsset, UiAsset dbAsset)
        {
            if (dbAsset == null || ReferenceEquals(dbAsset, newAsset))
            {
                return base.Update(newAsset);
            }

            Context.Entry(dbAsset).CurrentValues.SetValues(newAsset);
            var newValues = newAsset.AssetValues ?? new List<UiAssetValue>();

            foreach (var dbValue in dbAsset.AssetValues.Where(v => newValues.All(n => n.Id != v.Id)).ToList())
            {
                Context.AssetRobotValues.Remove(dbValue);
            }

            foreach (var newValue in newValues)
            {
                var dbValue = dbAsset.AssetValues.FirstOrDefault(v => v.Id == newValue.Id && v.Id != 0);
                if (dbValue == null)
                {
                    newValue.AssetId = dbAsset.Id;
                    dbAsset.AssetValues.Add(newValue);
                }
                else
                {
                    Context.Entry(dbValue).CurrentValues.SetValues(newValue);
                }
            }

            return newAsset;
        }
    }
}
