namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    /// <summary>
    /// The OGC request named by the "request" parameter or the root element of a posted document; names match the request text, case ignored, and name the processor classes (WFS.GetFeatureRequestProcessor).
    /// </summary>
    public enum RequestType
    {
        Unsupported,
        Capabilities,
        GetCapabilities,
        GetMap,
        GetLayerExBaseInfo,
        GetFeature,
        DescribeFeatureType,
        Transaction,
        LockFeature,
        InvalidateCache,
        GetTile,
        GetRecords,
        GetRecordById,
        DescribeRecord,
        GetCustomFields,
        GetMesh,
        GetMeshIndex,
        Extract3DML
    }
}
