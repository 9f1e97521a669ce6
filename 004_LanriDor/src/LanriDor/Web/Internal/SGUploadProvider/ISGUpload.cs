namespace LanriDor.Web.Internal.SGUploadProvider
{
    /// <summary>
    /// The upload service that SGUpload implements; its callers use SGUpload itself, so it names no
    /// members.
    /// </summary>
    public interface ISGUpload
    {
    }
}
