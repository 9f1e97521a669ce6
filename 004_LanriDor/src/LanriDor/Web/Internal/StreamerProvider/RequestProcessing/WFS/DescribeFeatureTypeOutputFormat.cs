namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    /// <summary>
    /// The schema language of a DescribeFeatureType answer.
    /// </summary>
    public enum DescribeFeatureTypeOutputFormat
    {
        Gml2,
        Gml3
    }
}
