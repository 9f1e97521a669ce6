using System;

namespace Catalog.Model
{
    /// <summary>
    /// The formal metadata document of a layer.
    /// </summary>
    [Serializable]
    public class FormalMetadata : Entity
    {
        /// <summary>
        /// The metadata document as XML.
        /// </summary>
        public virtual string Xml { get; set; }
    }
}
