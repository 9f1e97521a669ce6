/*
 * Shared string keys for layer property dictionaries: WMS resolution, identity and tile data, WFS
 * block and request sizes, mesh version, resolution range, start index, identity and Z range, plus
 * a modification-date key. Lookups depend on the value strings, not the field names.
 */
using System.Diagnostics.CodeAnalysis;
using UIBase;

namespace LanriDor.SFSDataAdapters
{
  public static class LayerProperties
  {
    public static readonly string WMS_ResolutionY = "ResY";
    public static readonly string WMS_ResolutionX = "ResX";
    public static readonly string WMS_GUID = "WMS_GUID";
    public static readonly string WMS_TileData = "WMS_TileData";

    public static readonly string WFS_SuggestedBlockSize = "SuggestedBlockSize";
    public static readonly string WFS_MaximumRequestSize = "MaximumRequestSize";

		#region Mesh Properties

    public static readonly string Mesh_Version = "MeshVersion";

    /// <summary>
    /// The names and stored keys are crossed: best resolution is stored under "Mesh_MinResolution",
    /// and worst under "Mesh_MaxResolution".
    /// </summary>
    public static readonly string Mesh_BestResolution = "Mesh_MinResolution";
    public static readonly string Mesh_WorstResolution = "Mesh_MaxResolution";

    public static readonly string Mesh_StartMeshIndexId = "Mesh_StartMeshIndexId";
    public static readonly string Mesh_GUID = "Mesh_GUID";

    // MinZ and MaxZ for mesh data
    public static readonly string Mesh_MinZ = "Mesh_MinZ";
    public static readonly string Mesh_MaxZ = "Mesh_MaxZ";

		#endregion Mesh Properties

		public static readonly string GUID_ModifyDate = "GUID_ModifyDate";
  }
}
