/*
 * Holds the key under which Adapter3DML.GetAttributes stores each feature layer's index.
 */
namespace Catalog.Adapter
{
    public static class LayerAttributeProperties
    {
        public static readonly string Mesh_FeatureLayer_Index = "Mesh_FeatureLayer_Index";
    }
}
