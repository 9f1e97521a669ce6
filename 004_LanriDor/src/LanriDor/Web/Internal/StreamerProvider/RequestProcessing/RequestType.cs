namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    /// <summary>
    /// The OGC request named by the "request" parameter or the root element of a posted document; names match the request text, case ignored.
    /// </summary>
    public enum RequestType
    {
        Unsupported,
        Capabilities,
        GetCapabilities,
        GetMap,
        GetLayerExBaseInfo,
        DescribeFeatureType,
        GetFeature,
        Transaction,
        LockFeature,
        InvalidateCache,
        GetTile,
        DescribeRecord,
        GetRecords,
        GetRecordById,
        GetCustomFields,
        GetMesh,
        GetMeshIndex,
        Extract3DML
    }
}
