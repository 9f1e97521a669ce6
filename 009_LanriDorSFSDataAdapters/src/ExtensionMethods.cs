namespace LanriDor.SFSDataAdapters
{
using System;
using System.Linq;
using UIBase;

/// <summary>
/// Extension methods.
/// </summary>
public class ExtensionMethods
{
    /// <summary>Parses enumerator in string format.</summary>
    /// <typeparam name="T">Type of the enumerator.</typeparam>
    /// <param name="value">String value.</param>
    /// <param name="ignoreCase">Determines wherever case should be ignored.</param>
    /// <returns>Parsed value.</returns>
    public static T EnumParse<T>(string value, bool ignoreCase)
    {
        // Throws ArgumentException for unknown names. Numeric strings are also accepted.
        return (T)Enum.Parse(typeof(T), value, ignoreCase);
    }
    /// <summary>Parse enumerator in string format.</summary>
    /// <typeparam name="T">Type of the enumerator.</typeparam>
    /// <param name="value">String value.</param>
    /// <returns>Parsed value.</returns>
    public static T EnumParse<T>(string value)
    {
        return EnumParse<T>(value, true);
    }

    /// <summary>Tries to parse enumerator in string format.</summary>
    /// <typeparam name="TEnum">Type of the enumerator.</typeparam>
    /// <param name="value">String value.</param>
    /// <param name="output">Parsed value.</param>
    /// <returns>Determines wherever string value is valid.</returns>
    public static bool TryEnumParse<TEnum>(string value, out TEnum output)
    {
        // output stays default whenever false is returned.
        output = default(TEnum);
        if (value == null)
        {
            return false;
        }

        // Only names match here, so numeric or comma-separated values that EnumParse would accept
        // return false. ToLower uses the current culture.
        string stringToLower = value.ToLower();
        var isValid = Enum.GetNames(typeof(TEnum)).Any(x => x.ToLower() == stringToLower);
        if (isValid)
        {
            output = EnumParse<TEnum>(value, true);
        }

        return isValid;
    }
}
}
