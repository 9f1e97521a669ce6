/*
 * Wraps a pair of spatial items, the incoming one and any existing match, with their status, and
 * exposes flat string projections of them for display. Most projections read only from NewItem and
 * yield null when it is absent, while the id prefers the existing item.
 */
using Catalog;
using Catalog.Model;
using IxvaTo.Common.Localization;
using System;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class SpatialItemRecordDto
    {
        public ItemStatus Status { get; set; }
        public SpatialItem NewItem { get; set; }
        public SpatialItem ExistingItem { get; set; }

        /// <summary>
        /// Maps each known status to its localized label. Any other enum value throws, so a new
        /// status needs a matching case here.
        /// </summary>
        public string StatusForDisplay
        {
            get
            {
                switch (Status)
                {
                    case ItemStatus.Deleted:
                        return Localization.L._("LayerSelection_Deleted");
                    case ItemStatus.Exists:
                        return Localization.L._("LayerSelection_Exists");
                    case ItemStatus.New:
                        return Localization.L._("LayerSelection_New");
                    case ItemStatus.Update:
                        return Localization.L._("LayerSelection_Update");
                    default:
                        throw new Exception("Unknown status: " + Status.ToString());
                }
            }
        }

        public SpatialItemRecordDto() { }

        public SpatialItemRecordDto(ItemStatus status, SpatialItem newItem, SpatialItem existingItem)
        {
            Status = status;
            NewItem = newItem;
            ExistingItem = existingItem;
        }

        public string Type => NewItem?.Type.ToString();

        public string StatusText => Status.ToString();

        /// <summary>
        /// NewItem must be set whenever ExistingItem is null, because the id falls back to it.
        /// </summary>
        public string ExistingItemId => ExistingItem != null ? ExistingItem.Id.ToString() : NewItem.Id.ToString();

        public string Name => NewItem?.Name;

        public string RelativePath => NewItem?.RelativePath;

        public string PublishLevelRead => NewItem?.PublishLevelRead.Level;

        public string PublishLevelWrite => NewItem?.PublishLevelWrite.Level;

        public string FileSizeSuffix => NewItem?.FileSizeSuffix;
    }
}
