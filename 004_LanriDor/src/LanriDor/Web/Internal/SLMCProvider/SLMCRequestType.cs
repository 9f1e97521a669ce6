namespace LanriDor.Web.Internal.SLMCProvider
{
    /// <summary>
    /// The kind of mesh data an SLMC request asks for.
    /// </summary>
    public enum SLMCRequestType
    {
        Json,
        Tile,
        B3DMJson,
        B3DMData,
        I3S,
        O3DML,
        Mesh3DML
    }
}
