/*
 * Holds a new spatial item, the existing item it corresponds to if one is known, and a status, and
 * exposes text properties read from them.
 */
using Catalog.Model;
using System;

namespace SfsDirTool
{
    public class SpatialItemRecord
    {
        public SpatialItemRecord(ItemStatus status, SpatialItem newItem, SpatialItem existingItem)
        {
            Status = status;
            NewItem = newItem;
            ExistingItem = existingItem;
        }

        public ItemStatus Status { get; set; }
        public SpatialItem NewItem { get; set; }
        public SpatialItem? ExistingItem { get; set; }

        public string Type { get { return NewItem.Type.ToString(); } }
        public string StatusText { get { return Status.ToString(); } }
        /// <summary>
        /// With no existing item this falls back to the new item's Id, so the column still has a
        /// value.
        /// </summary>
        public string ExistingItemId { get { return (ExistingItem == null) ? NewItem.Id.ToString() : ExistingItem.Id.ToString(); } }

        public string Name { get { return NewItem.Name; } }
        public string RelativePath { get { return NewItem.RelativePath; } }
        /// <summary>
        /// These read Level from the new item's publish levels and throw if either level object is
        /// null.
        /// </summary>
        public string PublishLevelRead { get { return NewItem.PublishLevelRead.Level; } }
        public string PublishLevelWrite { get { return NewItem.PublishLevelWrite.Level; } }
        public string FileSizeSuffix { get { return NewItem.FileSizeSuffix; } }
    }
}
