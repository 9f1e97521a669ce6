/*
 * Expands a flags enum value, given as a name or as a value, into the defined members it contains.
 * Each defined member of T whose bits are all set in the combined value is kept, except the zero
 * member and the member equal to the whole value.
 */
using System;
using System.Collections.Generic;

namespace Catalog.API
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
                    // With None=0, A=1, B=2, C=4 and AB=3, the value A|B|C yields A, B, C and AB,
                    // while the value AB yields only A and B.
                    if (combinedEnum.HasFlag(item) && !(object.Equals(item, default(T)) || object.Equals(item, combinedEnum)))
                    {
                        result.Add(item.ToString());
                    }
                }
                return result;
            }
            return new List<string>();
        }

        public static List<T> GetCombinedEnumFlags<T>(T combinedEnum) where T : Enum
        {
            var result = new List<T>();
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                if (combinedEnum.HasFlag(item) && !(object.Equals(item, default(T)) || object.Equals(item, combinedEnum)))
                {
                    result.Add(item);
                }
            }
            return result;
        }
    }
}
