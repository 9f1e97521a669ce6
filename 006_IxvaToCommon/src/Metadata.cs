/*
 * Containers for named lists of metadata items, grouped as enums or dictionaries. Each item
 * carries a required name, number and key, an optional value and nested child items.
 */
namespace IxvaTo.Common
{ 
    public class Metadata
    {
        public Dictionary<string, List<MetadataItem>> Enums { get; set; } = new Dictionary<string, List<MetadataItem>>();

        public Dictionary<string, List<MetadataItem>> Dictionaries { get; set; } = new Dictionary<string, List<MetadataItem>>();
    }

    public class MetadataItem
    {
        public required string Name { get; set; }

        public required int Number { get; set; }

        public required string Key { get; set; }

        public string? Value { get; set; } = null;

        public List<MetadataItem> Children { get; set; } = new List<MetadataItem>();
    }

}
