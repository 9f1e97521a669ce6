namespace Catalog.Model
{
    /// <summary>
    /// A feature table stored with a mesh layer (SpatialItem.MeshFeatures).
    /// </summary>
    public class MeshFeature
    {
        public string TableName { get; set; }
    }
}
