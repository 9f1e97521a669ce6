using System;

namespace Catalog.Model
{
    /// <summary>
    /// A key/value setting of a site, or a global one when IsGlobalSetting is set.
    /// </summary>
    [Serializable]
    public class Settings : Entity
    {
        public virtual string Key { get; set; }

        private object _value;

        /// <summary>
        /// The value, as the type <see cref="ValueType"/> names (JSON text reads numbers back as
        /// Int64 and objects as JObject); setting it records its type.
        /// </summary>
        public virtual object Value
        {
            get
            {
                Type type = ValueType == null ? null : Type.GetType(ValueType);
                if (_value == null || type == null || type.IsInstanceOfType(_value))
                    return _value;
                return Newtonsoft.Json.Linq.JToken.FromObject(_value).ToObject(type);
            }
            set
            {
                _value = value;
                ValueType = value?.GetType().AssemblyQualifiedName;
            }
        }

        /// <summary>
        /// The full name of the value's type.
        /// </summary>
        public virtual string ValueType { get; set; }

        /// <summary>
        /// The site, or null for a global setting.
        /// </summary>
        public virtual CatalogSite Site { get; set; }

        public virtual bool IsGlobalSetting { get; set; }

        /// <summary>
        /// Last time the row was written.
        /// </summary>
        public virtual DateTime? RowModifiedAt { get; set; }
    }
}
