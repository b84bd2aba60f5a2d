using System.Collections.Generic;
using System.Linq;

namespace UiPath.Core.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>The sequence itself, or an empty one for null.</summary>
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();
    }
}
