using System;
using System.Reflection;
using System.Globalization;
using Catalog.Properties;
using System.Diagnostics.CodeAnalysis;

namespace Catalog.Adapter
{
    /// <summary>
    /// Attribute for describing enumerator entries. Used for combo boxes population.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    [SuppressMessage("Microsoft.Maintainability", "CA1813:AvoidUnsealedAttributes", Justification = "Require to share base class for localized attribute specification.")]
    public sealed class LocalizedNameAttribute : Attribute
    {
        /// <summary>
        /// Constructor of LocalizedNameAttribute.
        /// </summary>
        /// <param name="resourceClass">Resource class where values are strored.</param>
        /// <param name="key">The key/property of attribute.</param>
        public LocalizedNameAttribute(Type resourceClass, string key)
        {
            // The name is resolved once, when the attribute is built, in the culture current at
            // that moment.
            this.Name = GetLocalizedString(resourceClass, key);
        }

        /// <summary>
        /// Constructor of LocalizedNameAttribute using Catalog base class.
        /// </summary>
        /// <param name="key">The key/property of attribute.</param>
        internal LocalizedNameAttribute(string key)
        {
            // The internal constructor always looks keys up in this assembly's Strings resources.
            this.Name = GetLocalizedString(typeof(Strings), key);
        }

        /// <summary>
        /// Looks up the localized string for the given key, falling back to the key in title case.
        /// </summary>
        /// <param name="resourceClass">Resource class where values are strored.</param>
        /// <param name="value">The key/property of attribute.</param>
        /// <returns>Property of attribute</returns>
        private string GetLocalizedString(Type resourceClass, string value)
        {
            // Non-public static properties are included too, because resource classes commonly
            // expose their strings as internal properties.
            PropertyInfo p = resourceClass.GetProperty(value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (p != null)
            {
                // The property is static, so it is read with a null target and no index arguments.
                return p.GetValue(null, null).ToString();
            }

            // When no resource property matches, the key itself is shown in title case, for
            // example "mesh layer" becomes "Mesh Layer", so a missing resource still yields a
            // readable name.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value);
        }

        /// <summary>
        /// To String function.
        /// </summary>
        /// <returns>String instance of this class.</returns>
        public override string ToString()
        {
            // Returns the localized name so the attribute can be shown directly in a combo box.
            return this.Name;
        }

        /// <summary>
        /// Gets the Name.
        /// </summary>
        public string Name { get; private set; }
    }
}
