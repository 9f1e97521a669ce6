/*
 * Attribute whose display name is resolved once, in the constructor. The key is looked up as a
 * static property on a resource class and its value is used as text. The internal constructor
 * reads from this assembly's Strings resource.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Resources;
using LanriDor.SFSDataAdapters.Properties;
using System.Globalization;

namespace LanriDor.SFSDataAdapters
{
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
  [SuppressMessage("Microsoft.Design", "CA1019:DefineAccessorsForAttributeArguments")]
  public sealed class LocalizedNameAttribute : Attribute
  {
    public LocalizedNameAttribute(Type resourceClass, string key)
    {
      this.Name = GetLocalizedString(resourceClass, key);
    }
    internal LocalizedNameAttribute(string key)
    {
      this.Name = GetLocalizedString(typeof(Strings), key);
    }

    public string Name { get; private set; }

    /// <summary>
    /// Public and non-public static properties are both searched. When none is found, the key is
    /// title-cased in the current culture: "maxSize" becomes "Maxsize", while an all-caps word such
    /// as "AREA" is left as is.
    /// </summary>
    private string GetLocalizedString(Type resourceClass, string value)
    {
      PropertyInfo prop =
        resourceClass.GetProperty(value, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      if (prop != null)
      {
        return prop.GetValue(null,null).ToString();
      }
			return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value);
    }

    public override string ToString()
    {
      return this.Name;
    }
  }
}
