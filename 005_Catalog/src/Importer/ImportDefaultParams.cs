/*
 * Serializable set of defaults for an import: descriptive text, read and write access levels with
 * their selected entities, target type and storage settings, owner and category. It has no logic;
 * every member is a plain auto-property.
 */
using Catalog.Model;
using System;

namespace Catalog.Importer
{
    [Serializable]
    public class ImportDefaultParams
    {
        public string Description { get; set; }
        public string Tags { get; set; }
        public PublishLevelType PublishLevelRead { get; set; }
        public PublishLevelType PublishLevelWrite { get; set; }
        public SpatialItemType FileType { get; set; }
        public long BlockWidth { get; set; }
        public string CachePath { get; set; }
        public long OwnerID { get; set; }
        public string ReadSelectedEntities { get; set; }
        public string WriteSelectedEntities { get; set; }
        public Category CategoryItem { get; set; }
        public string FlyContainedLayersArray { get; set; }
    }
}
