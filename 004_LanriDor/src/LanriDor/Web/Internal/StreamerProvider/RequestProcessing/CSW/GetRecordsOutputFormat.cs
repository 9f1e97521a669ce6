namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    /// <summary>
    /// The output format of a CSW GetRecords answer.
    /// </summary>
    public enum GetRecordsOutputFormat
    {
        ApplicationXml,
        ApplicationCatalogData
    }
}
