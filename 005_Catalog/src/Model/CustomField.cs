using System;
using System.Reflection;

namespace Catalog.Model
{
    /// <summary>
    /// A layer property that catalog (CSW) queries can name: the query name and the SpatialItem
    /// property it reads.
    /// </summary>
    [Serializable]
    public class CustomField : Entity
    {
        /// <summary>
        /// The name queries use, e.g. "dc:format".
        /// </summary>
        public virtual string QueryName { get; set; }

        /// <summary>
        /// The name of the SpatialItem property the field reads.
        /// </summary>
        public virtual string PropertyName { get; set; }

        public virtual CustomFieldType FieldType { get; set; }

        public virtual bool Enabled { get; set; }

        /// <summary>
        /// The SpatialItem property the field reads.
        /// </summary>
        public virtual PropertyInfo BackingProperty => typeof(SpatialItem).GetProperty(PropertyName);
    }
}
