/*
 * Parses a flags enum name case-insensitively and returns the names of the defined members set in
 * it, leaving out the zero member and the member equal to the parsed value; a name that does not
 * parse yields an empty list.
 */
using System;
using System.Collections.Generic;

namespace Catalog.API.Utilities
{
    public static class EnumHelper
    {
        public static List<string> GetCombinedEnumFlags<T>(string combinedEnumName) where T : Enum
        {
            if (Enum.TryParse(typeof(T), combinedEnumName, true, out var combinedEum))
            {
                var combinedEnum = (T)combinedEum;
                var result = new List<string>();
                foreach (T item in Enum.GetValues(typeof(T)))
                {
                    if (combinedEnum.HasFlag(item) && !(object.Equals(item, default(T)) || object.Equals(item, combinedEnum)))
                    {
                        result.Add(item.ToString());
                    }
                }
                return result;
            }
            return new List<string>();
        }
    }
}
