using System;
using System.Collections.Generic;
using System.Linq;
using OGROSR = OSGeo.OGR;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a ogrlayer, for abstracting the logic used against the layer.
    /// </summary>
    internal class SFSDataSetOGR : SFSDataSet
    {
        /// <summary>
        /// OGR data.
        /// </summary>
        OGROSR.Layer _data;

        /// <summary>
        /// Limit of features to return.
        /// </summary>
        int? _limit;

        /// <summary>
        /// Attributes to only add some of attributes to item.
        /// </summary>
        Dictionary<string, bool> _attributes;

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataSetOGR"/> class.
        /// </summary>
        /// <param name="data">OGR data.</param>
        public SFSDataSetOGR(OGROSR.Layer data)
            : base()
        {
            _data = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataSetOGR"/> class.
        /// </summary>
        /// <param name="data">OGR data.</param>
        /// <param name="limit">Limit of features to return.</param>
        public SFSDataSetOGR(OGROSR.Layer data, int? limit, List<LayerAttribute> attributes = null)
            : base()
        {
            _data = data;
            _limit = limit;
            
            if (attributes != null)
            {
                try
                {
                    // Duplicate names differing only by case make ToDictionary throw, which is
                    // reported with the localized message.
                    _attributes = attributes.ToDictionary(a => a.Name, a => true, StringComparer.OrdinalIgnoreCase);
                }
                catch(Exception e)
                {
                    throw new Exception(Localization.L._("Streaming_LayerNotHaveEncoding"), e);
                }
            }
        }

        /// <summary>
        /// Gets the OGR items in this collection.
        /// </summary>
        /// <value>The OGR items in this collection.</value>
        public override IEnumerable<SFSDataItem> Items
        {
            get
            {
                int count = 0;
                try
                {
                    while (true)
                    {
                        // Each feature is disposed when the loop moves on, so an item must not be
                        // used after the next one is requested.
                        using (OGROSR.Feature feature = _data.GetNextFeature())
                        {
                            // The limit is checked after fetching, so one extra feature is read
                            // and discarded; a limit of 0 returns nothing.
                            if (feature == null || (_limit != null && count >= _limit))
                            {
                                break;
                            }
                            yield return new SFSDataItemOGR(feature, _attributes);
                            ++count;
                        }
                    }
                }
                finally
                {
                    // Resetting in finally lets the layer be read again from the start, even when
                    // the enumeration stops early.
                    _data.ResetReading();
                }
            }
        }
    }
}
