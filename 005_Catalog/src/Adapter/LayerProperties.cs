/*
 * Holds the string keys of layer property dictionaries, grouped as WMS, WFS, mesh and other; the
 * string values, not the field names, become the dictionary keys.
 */
namespace Catalog.Adapter
{
    /// <summary>
    /// Layer properties for exchange between servers and clients
    /// </summary>
    public static class LayerProperties
    {
        #region WMS

        public static readonly string WMS_ResolutionY = "ResY";
        public static readonly string WMS_ResolutionX = "ResX";

        public static readonly string WMS_GUID = "WMS_GUID";
        public static readonly string WMS_TileData = "WMS_TileData";

        #endregion

        #region WFS

        public static readonly string WFS_SuggestedBlockSize = "SuggestedBlockSize";

        public static readonly string WFS_MaximumRequestSize = "MaximumRequestSize";

        #endregion

        #region Mesh

        public static readonly string Mesh_Version = "MeshVersion";
        /// <summary>
        /// Best resolution is sent under "Mesh_MinResolution" and worst under "Mesh_MaxResolution",
        /// which is how Adapter3DML.GetLayerProperties fills them.
        /// </summary>
        public static readonly string Mesh_BestResolution = "Mesh_MinResolution";
        public static readonly string Mesh_WorstResolution = "Mesh_MaxResolution";
        public static readonly string Mesh_StartMeshIndexId = "Mesh_StartMeshIndexId";
        /// <summary>
        /// Dictionaries keyed this way compare keys case-insensitively, so a new value must differ
        /// from the others by more than letter case.
        /// </summary>
        public static readonly string Mesh_GUID = "Mesh_GUID";
        public static readonly string Mesh_MinZ = "Mesh_MinZ";
        public static readonly string Mesh_MaxZ = "Mesh_MaxZ";

        #endregion

        #region Other

        public static readonly string GUID_ModifyDate = "GUID_ModifyDate";

        #endregion
    }
}
