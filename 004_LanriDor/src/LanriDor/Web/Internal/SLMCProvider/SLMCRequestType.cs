namespace LanriDor.Web.Internal.SLMCProvider
{
    /// <summary>
    /// The kind of mesh data an SLMC request asks for.
    /// </summary>
    public enum SLMCRequestType
    {
        B3DMJson,
        B3DMData,
        // The 3D tiles controller's names for the tileset and a tile
        Json = B3DMJson,
        Tile = B3DMData,
        I3S,
        O3DML,
        // The mesh service's name for the 3DML stream
        Mesh3DML = O3DML
    }
}
