using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catalog.API;

namespace Catalog.Model
{
    /// <summary>
    /// Helpers on layer types and lists used by the catalog.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// True when every bit of flag is set in value.
        /// </summary>
        public static bool HasFlag(SpatialItemType value, SpatialItemType flag)
        {
            return (value & flag) == flag;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Stores the layers through ApiSpatialItem.UpdateLayersAsync.
        /// </summary>
        public static Task UpdateLayersAsync(this List<SpatialItem> items)
        {
            return ApiSpatialItem.UpdateLayersAsync(items);
        }
    }
}
