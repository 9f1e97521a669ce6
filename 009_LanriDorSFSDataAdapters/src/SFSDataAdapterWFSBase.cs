using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using LayerBlock = LanriDor.SFSDataAdapters.LayerBlock;
using IxvaTo.Common;
using LanriDor.SFSDataAdapters.Filter;
using DataRow = System.Data.DataRow;
using DataTableReader = System.Data.DataTableReader;
using Logger = LanriDor.Logger;
using SchemaType = System.Data.SchemaType;
using StringWriter = System.IO.StringWriter;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Shared base for vector-feature adapters; subclasses supply the block existence check and the
    /// filtered query.
    /// </summary>
    public abstract class SFSDataAdapterWFSBase : SFSDataAdapter, IWFSDataProvider
    {
        // Timeout for scanning. Keeping it high as scanning can take a long time.
        public const int ScanningCommandTimeout = 300; //seconds

        public abstract bool IsExistsData(LayerBlock block);
        public abstract CacheData GetData(
            LayerBlock block,
            List<LayerAttribute> attributes,
            int? maxFeatureCount,
            FilterFactory filter);

        protected WFSTranslator WFSTranslator { get; set; }

        /// <summary>
        ///  Initializes the Object of type SFSDataAdapterWFSBase.
        /// </summary>
        public SFSDataAdapterWFSBase()
        {
            WFSTranslator = new WFSTranslator();
        }

        public override LayerBlock GetLatLonBoundingBox()
        {
            // Returns null because this adapter does not report a lat/lon extent.
            return null; // WFS bounding box is in the native spatial reference.
        }

        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            List<string> result = new List<string>();
            // Only the source's own projection, as authority and code from its WKT, is offered.
            result.Add(GdalLayer.GetProjecitonAuthorityNameAndCode(defaultWKT));
            return result;
        }

        #region GetLayerProperties

        public override SerializableStringDictionary<object> GetLayerProperties()
        {
            SerializableStringDictionary<object> result = base.GetLayerProperties();

            // Both sizes are set to 0 as long values, overwriting anything the base class put
            // there.
            result[LayerProperties.WFS_SuggestedBlockSize] = (long)0;
            result[LayerProperties.WFS_MaximumRequestSize] = (long)0;

            return result;
        }

        #endregion

        /// <summary>
        /// Return a WFS Layer using the filter block.
        /// </summary>
        /// <param name="block">block to return features from.</param>
        /// <param name="attributes">attributes to select.</param>
        /// <returns>a CacheData with all the results returned from the query.</returns>
        public CacheData GetData(
            LayerBlock block,
            List<LayerAttribute> attributes)
        {
            // No feature limit and an empty filter.
            return GetData(block, attributes, null, FilterFactory.Empty);
        }

        public override string GetWellKnowText()
        {
            return null;
        }
    }
}
