/*
 * Values are implicit, from WFS = 0 to Unsupported = 5, so an unset value means WFS.
 */
namespace IxvaTo.Common
{
    public enum ServiceType
    {
        WFS,
        WMS,
        CSW,
        Mesh,
        WMTS,
        Unsupported
    }
}
