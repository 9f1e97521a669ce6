/*
 * Shared names: a localized product name read once when the type initializes, the "SG" string, and
 * the dynamic and static cache extensions, both ".cache".
 */
using IxvaTo.Common.Localization;

namespace LanriDor
{
    public class Names
    {
        public static readonly string CacheCreator = Localization.L._("CacheCreatorProductName");
        public static readonly string SG = "SG";        
        public static readonly string DynamicCacheExtention = ".cache";
        public static readonly string StaticCacheExtention = ".cache";
    }
}
