/*
 * Returns the display name that a LocalizedNameAttribute gives an enum value, by looking up the
 * member named by the value's text; if no such member exists, the result is an empty string.
 */
using System;
using LanriDor.SFSDataAdapters;

namespace LanriDor
{
    public class EnumHelper
    {
        public static string GetLocalizedName<T>(T value) where T : struct
        {
            System.Reflection.MemberInfo[] memberInfo;
            memberInfo = typeof(T).GetMember(value.ToString());

            if (memberInfo.Length == 0)
            {
                return string.Empty;
            }
            else
            {
                return Attribute.GetCustomAttribute(memberInfo[0], 
                    typeof(LocalizedNameAttribute)).ToString();
            }
        }
    }
}
