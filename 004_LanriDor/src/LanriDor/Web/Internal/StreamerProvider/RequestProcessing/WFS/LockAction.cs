namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    /// <summary>
    /// The WFS LockFeature lockAction: lock all the features asked for, or only those that are free.
    /// </summary>
    public enum LockAction
    {
        All,
        Some
    }
}
