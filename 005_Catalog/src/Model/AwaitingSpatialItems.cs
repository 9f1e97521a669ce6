using System;
using Newtonsoft.Json;

namespace Catalog.Model
{
    /// <summary>
    /// This class represent an awaiting spatial items, which are objects that have not been added to
    /// catalog yet.
    /// </summary>
    [Serializable]
    public class AwaitingSpatialItems : Entity
    {
        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        public virtual string Session
        {
            get;
            set;
        }

        public SpatialItem SpatialItemObject
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the item of type <see cref="SpatialItem"/>) as JSON
        /// </summary>
        public virtual string SpatialItemString
        {
            // Serialized on every read, so it reflects the object's current state; null stays
            // null.
            get { return SpatialItemObject != null ? JsonConvert.SerializeObject(SpatialItemObject, Formatting.Indented) : null; }
            set
            {
                // Null or empty text clears the object; malformed JSON throws from Json.NET.
                if (!String.IsNullOrEmpty(value))
                {
                    SpatialItemObject = JsonConvert.DeserializeObject<SpatialItem>(value);
                }
                else
                {
                    SpatialItemObject = null;
                }

            }
        }
    }
}
