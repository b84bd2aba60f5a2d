using System.Collections.Generic;
using System.Linq;
using UiPath.Core.Model.Assets;
using UiPath.Core.Services.Assets;

namespace UiPath.Application.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Skips and takes; a take of zero or less takes all.
        /// </summary>
        public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> query, int skip, int take)
        {
            if (skip > 0)
            {
                query = query.Skip(skip);
            }

            return take > 0 ? query.Take(take) : query;
        }

        public static IEnumerable<T> ApplyPaging<T>(this IEnumerable<T> items, int skip, int take)
        {
            if (skip > 0)
            {
                items = items.Skip(skip);
            }

            return take > 0 ? items.Take(take) : items;
        }

        /// <summary>
        /// Runs the query; each asset keeps only its values that are not deleted, their credentials read.
        /// </summary>
        public static List<UiAsset> ToAssetsList(this IQueryable<UiAsset> query)
        {
            var assets = query.ToList();
            foreach (var asset in assets.Where(a => a.AssetValues != null))
            {
                asset.AssetValues = asset.AssetValues.Where(v => !v.IsDeleted).ToList();
                AssetsManager.DeserializeComplexValues(asset);
            }

            return assets;
        }
    }
}
