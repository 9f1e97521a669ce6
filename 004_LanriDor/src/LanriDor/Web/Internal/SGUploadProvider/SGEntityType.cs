namespace LanriDor.Web.Internal.SGUploadProvider
{
    /// <summary>
    /// The entity whose storage limit an upload exceeds.
    /// </summary>
    public enum SGEntityType
    {
        Site,
        Group,
        User
    }
}
