namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    /// <summary>
    /// The output format of a CSW GetRecordById answer.
    /// </summary>
    public enum GetRecordByIdOutputFormat
    {
        ApplicationXml,
        ApplicationCatalogData
    }
}
