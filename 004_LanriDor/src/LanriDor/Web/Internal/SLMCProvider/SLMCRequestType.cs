namespace LanriDor.Web.Internal.SLMCProvider
{
    /// <summary>
    /// The kind of mesh data an SLMC request asks for. The 3D Tiles controller names its two kinds
    /// Json and Tile (the B3DM tileset and data), the mesh streamer its 3DML blocks Mesh3DML (O3DML).
    /// </summary>
    public enum SLMCRequestType
    {
        B3DMJson,
        B3DMData,
        I3S,
        O3DML,
        Json = B3DMJson,
        Tile = B3DMData,
        Mesh3DML = O3DML
    }
}
