/*
 * Resolves WMTS layers from the "layer" request value and keeps only those whose catalog type and
 * data adapter fit the tile pipeline.
 */
using LanriDor.Settings;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS
{
    public class WMTSRequestParameters : RequestParameters
    {
        public WMTSRequestParameters(Microsoft.AspNetCore.Http.HttpContext context, string postBodyString)
            : base(context, postBodyString)
        {
        }

        protected override string LayerNameKey { get { return "layer"; } }

        protected override bool IsLayerValid(Layer layer)
        {
            // A layer passes only if it is not flagged as missing, is Imagery, RasterComplex or
            // Elevation, and has an adapter type that implements IWMTSDataProvider. An adapter
            // class name that Type.GetType cannot resolve yields null, which IsAssignableFrom
            // reports as false.
            if ((layer.CatalogItem.IsMissingStrmi == null || !layer.CatalogItem.IsMissingStrmi.Value) && (
                layer.CatalogType == Catalog.Model.SpatialItemType.Imagery ||
                layer.CatalogType == Catalog.Model.SpatialItemType.RasterComplex ||
                layer.CatalogType == Catalog.Model.SpatialItemType.Elevation))
            {
                return typeof(SFSDataAdapters.IWMTSDataProvider).IsAssignableFrom(System.Type.GetType(layer.DataSource.DataAdapterClassName));
            }
            return false;
        }

        protected override string XPathQuery
        {
            get { throw new System.NotSupportedException(); }
        }
    }
}
