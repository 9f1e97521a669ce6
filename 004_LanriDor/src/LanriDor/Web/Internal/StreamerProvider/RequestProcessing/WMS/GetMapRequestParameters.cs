/*
 * Parses and validates the query values of a WMS GetMap request on top of the base layer parsing.
 * The constructor records the version first and then parses everything in one pass: size,
 * transparency, background colour, SRS/CRS, styles and bounding box. Invalid values throw, and the
 * bounding box is read last because its axis order depends on the SRS that has been settled by
 * then.
 */
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common.Localization;
using System;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS
{
    public class GetMapRequestParameters : WMSRequestParameters
    {
        private Version Version { get; set; }

        public string SRS { get; private set; }

        public LayerBlock BoundingBox { get; private set; }

        public List<string> Styles { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public bool Transparent { get; private set; }

        public int BackgroundColor { get; private set; }

        public GetMapRequestParameters(HttpContext context, Version version, string postBodyString)
            : base(context, postBodyString)
        {
            Version = version;
            ParseContext(Context);
        }

        private void ParseContext(HttpContext Context)
        {
            // Width and height default to 255 when absent.
            Width = ValueOrDefaultFromQueryString("width", 255,
                s => int.Parse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture));
            // A size above the larger of 2048 and the WMS maximum image size is clamped to it. A
            // size of zero or less throws.
            int maxSize = Math.Max(SFSSettings.Instance.WMSMaximumImageSize, 2048);
            if (Width > maxSize)
            {
                Width = maxSize;
            }
            else if (Width <= 0)
            {
                throw new ArgumentOutOfRangeException("width");
            }

            Height = ValueOrDefaultFromQueryString("height", 255,
                s => int.Parse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture));
            if (Height > maxSize)
            {
                Height = maxSize;
            }
            else if (Height <= 0)
            {
                throw new ArgumentOutOfRangeException("height");
            }

            // bool.Parse accepts only "true" or "false", in any letter case.
            Transparent = ValueOrDefaultFromQueryString("transparent", false, s => bool.Parse(s));

            // The first two characters are dropped before hex parsing, so "0xFF0000" gives
            // 0xFF0000. The default is white, 0xFFFFFF.
            BackgroundColor = ValueOrDefaultFromQueryString("bgcolor", 0xFFFFFF,
                s => int.Parse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));

            // WMS 1.1.1 names the parameter "srs" and later versions "crs"; a missing value stays
            // empty and skips validation.
            SRS = ValueOrDefaultFromQueryString(Version == WMSRequestProcessor.Version_1_1_1 ? "srs" : "crs", string.Empty);
            // Must run before ParseBoundingBox, which decides the axis order from the SRS as it
            // stands after any replacement here.
            ValidateSRS();

            Styles = ValueOrDefaultFromQueryString<List<String>>("styles", null, s => new List<string>(s.Split(',')));

            ValidateStyles();

            // parse bbox
            BoundingBox = ParseBoundingBox();
        }

        private void ValidateStyles()
        {
            // Only empty style names are accepted. For example, "styles=," passes as two empty
            // entries, while "styles=default" throws with code StyleNotDefined.
            if (Styles != null && !Styles.TrueForAll(s => s == string.Empty))
            {
                throw new StreamerException(String.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("StreamingWMS_InvalidStyle"), (string[])Context.Request.Query["styles"]),
                    "StyleNotDefined");
            }
        }

        private void ValidateSRS()
        {
            if (String.IsNullOrEmpty(SRS)) return;

            // An unsupported SRS is replaced with the layer's first supported SRS, and later
            // layers are checked against that replacement. The request fails only if even the
            // replacement does not fit a layer.
            foreach (var layer in Layers)
            {
                if (!ValidateProjection(layer, SRS))
                {
                    if (layer.SupportedSRS.Count > 0)
                    {
                        SRS = layer.SupportedSRS[0];
                    }
                    if (!ValidateProjection(layer, SRS))
                    {
                        throw new StreamerException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("Streaming_InvalidSRS"), SRS, layer.Name),
                           Version == WMSRequestProcessor.Version_1_1_1 ? "InvalidSRS" : "InvalidCRS");
                    }
                }
            }
        }

        /// <summary>
        /// CRS:84 matches any lat/lon layer regardless of case; every other projection must equal a
        /// supported SRS exactly, including case.
        /// </summary>
        private bool ValidateProjection(Layer layer, string projection)
        {
            if (layer.IsLatLon && String.Equals(projection, "CRS:84", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var s in layer.SupportedSRS)
            {
                if (string.CompareOrdinal(s, projection) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        private LayerBlock ParseBoundingBox()
        {
            // A preview of a single layer ignores the bbox parameter and returns the layer's own
            // box.
            if (Layers.Count == 1 && (string)Context.Request.Query["preview"] == "1")
            {
                return Layers[0].BoundingBox;
            }

            var bbox = ValueOrDefaultFromQueryString<double[]>("bbox", null, s =>
            {
                // Empty entries are dropped, so "1,,2,3,4" still yields four numbers. Fewer than
                // four numbers makes the indexing throw, and any extra values are ignored.
                string[] parts = s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return new[]
                {
                    double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture)
                };
            });

            if (bbox == null)
            {
                throw new ArgumentException(Localization.L._("StreamingWMS_BBoxIsRequired"));
            }

            double x1, y1, x2, y2;
            if (this.Version == WMSRequestProcessor.Version_1_3_0)
            {
                // For latitude-first CRSs in 1.3.0, the first and second values are swapped. For
                // example, bbox "10,20,30,40" gives x1=20, y1=10, x2=40, y2=30.
                if (UIBase.Projection.IsCoordinatesReversedInCrsUnits(SRS ?? string.Empty))
                {
                    x1 = bbox[1];
                    y1 = bbox[0];
                    x2 = bbox[3];
                    y2 = bbox[2];
                }
                else
                {
                    x1 = bbox[0];
                    y1 = bbox[1];
                    x2 = bbox[2];
                    y2 = bbox[3];
                }
            }
            else
            {
                x1 = bbox[0];
                y1 = bbox[1];
                x2 = bbox[2];
                y2 = bbox[3];
            }

            // Zero or negative extents are rejected, so each minimum must be strictly less than
            // its maximum.
            if (x1 >= x2 || y1 >= y2)
            {
                throw new StreamerException(Localization.L._("StreamingWMS_ErrorParsingBBox"));
            }

            // The box is stored as (left, top, right, bottom), with the larger y second; it takes
            // the lat/lon flag of the first layer when any layer exists.
            return Layers.Count > 0 ? new LayerBlock(x1, y2, x2, y1, Layers[0].IsLatLon) :
                                      new LayerBlock(x1, y2, x2, y1);
        }
    }
}
