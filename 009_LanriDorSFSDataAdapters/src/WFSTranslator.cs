/*
 * Turns data-set items into a GML feature collection body and stores it in a CacheData, together
 * with each feature's id, offset, length and bounding box. Init must be called first, because it
 * sets the layer name and the geometry property name. ConvertToCacheData writes one featureMember
 * for each item that has geometry and lets the item supply its geometry and attribute text. The
 * string overload instead cleans ready-made text before handing it to CacheData. The static
 * headers and footer are for callers that wrap the body.
 */
using System;
using System.Text;
using System.Xml;
using System.Diagnostics;
using IxvaTo.Common;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Provides methods to convert a SFS data to gml string.
    /// </summary>
    [Obsolete("Move the conversion to CacheData ???")]
    public class WFSTranslator
    {
        public const string ENCRYPTION_HEADER = @"<?xml version=""1.0"" encoding=""UTF-8""?><sfs:Encrypt xmlns:sfs=""http://www.brinetro.com/SFS"" key=""1""><sfs:BlockData><![CDATA[";
        public const string ENCRYPTION_FOOTER = @"]]></sfs:BlockData></sfs:Encrypt>";

        private const string XML_HEADER = "<wfs:FeatureCollection xmlns=\"http://www.brinetro.com/sfs-schema\" xmlns:sfs=\"http://www.brinetro.com/sfs-schema\" xmlns:gml=\"http://www.opengis.net/gml\" xmlns:wfs=\"http://www.opengis.net/wfs\">";
        /// <summary>
        /// Differs from the header above only in its default namespace.
        /// </summary>
        private const string XML_HEADER_PRE45 = "<wfs:FeatureCollection xmlns=\"http://www.opengis.net/ogc\" xmlns:sfs=\"http://www.brinetro.com/sfs-schema\" xmlns:gml=\"http://www.opengis.net/gml\" xmlns:wfs=\"http://www.opengis.net/wfs\">";

        /// <summary>
        /// Read once when the type is initialized. Only the exact setting value "1" enables
        /// certification output, which changes the per-feature markup and the geometry wrapper.
        /// </summary>
        private static bool CERTIFICATION_MODE = SGConfigurationManager.AppSettings["Cert"] == "1";
        /// <summary>
        /// A format string whose {0} and {1} placeholders callers must fill. Line breaks are
        /// removed to keep it on one line.
        /// </summary>
        private static readonly string XML_HEADER_CERT = (@"<wfs:FeatureCollection 
xmlns='{0}' 
xmlns:sfs='http://www.brinetro.com/sfs-schema' 
xmlns:gml='http://www.opengis.net/gml' 
xmlns:wfs='http://www.opengis.net/wfs' 
xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' 
xsi:schemaLocation='{0} {1} http://www.opengis.net/wfs http://schemas.opengis.net/wfs/1.0.0/WFS-basic.xsd http://www.opengis.net/gml http://schemas.opengis.net/gml/2.1.2/feature.xsd'
>
<gml:boundedBy><gml:Box><gml:coordinates></gml:coordinates></gml:Box></gml:boundedBy>").Replace(Environment.NewLine, string.Empty);

        private const string XML_FOOTER = "</wfs:FeatureCollection>";

        protected string LayerName { get; private set; }

        protected LayerType GeometryType { get; private set; }

        protected string GeometryPropertyName { get; private set; }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="layerName">Name of the layer.</param>
        public void Init(string layerName, LayerType type)
        {
            LayerName = layerName;
            GeometryType = type;
            // Must run after GeometryType is set. It throws NotSupportedException for a type
            // outside its switch, so Init fails for such types.
            GeometryPropertyName = GetGeometryPropertyName();
        }

        /// <summary>
        /// Converts data into a cacheData.
        /// </summary>
        /// <param name="data">Dataset with data.</param>
        /// <param name="boundingBox">Bounding box of cache.</param>
        /// <param name="switchXYRequired">Switch X and Y coordinates.</param>
        /// <returns>
        /// New cache data.
        /// </returns>
        public virtual CacheData ConvertToCacheData(SFSDataSet data, LayerBlock boundingBox, bool dropFeaturesWithoutGeometry, bool switchXYRequired = false)
        {
            CacheData cacheData = new CacheData(boundingBox);
            StringBuilder gmlString = new StringBuilder();
            int previousStringLength = 0;
            // Decided once, from the first item that has geometry, and applied to every later
            // item. False puts the geometry before the attributes; true puts it after them.
            bool? hasPropertyNamedId = null;
            foreach (SFSDataItem item in data.Items)
            {
                // Only items whose exact runtime type is SFSDataItemSQL get the flag, and it is
                // set before their geometry is written.
                if (item.GetType() == typeof(SFSDataItemSQL) & switchXYRequired)
                    ((SFSDataItemSQL)item).SwitchXYRequired = true;
                
                // Items without geometry produce no featureMember and no FeatureInfo.
                if (item.HasGeometry)
                {
                    if (hasPropertyNamedId == null)
                        hasPropertyNamedId = item.HasPropertyNamedId;
                    
                    // If the builder held 120 characters before this item and 450 after it, the
                    // FeatureInfo gets start 120 and length 330.
                    previousStringLength = gmlString.Length;
                    string id = item.GetId();
                    // The fid joins layer name and id, so layer roads with id 17 gives <roads
                    // fid="roads.17">.
                    gmlString.AppendFormat("<gml:featureMember><{1} fid=\"{0}\">", LayerName + "." + id, LayerName);

                    if (CERTIFICATION_MODE)
                        gmlString.Append("<gml:description /><gml:name/><gml:boundedBy><gml:Box><gml:coordinates/></gml:Box></gml:boundedBy>");

                    if (hasPropertyNamedId == false)
                        AppendGeometry(gmlString, item);
                    
                    item.AppendAttributes(gmlString);
                    
                    if (hasPropertyNamedId==true)
                        AppendGeometry(gmlString, item);

                    gmlString.AppendFormat("</{0}></gml:featureMember>", LayerName);

                    LayerBlock itemBoundingBox = item.GetBoundingBox();
                    cacheData.FeatureInfoList.Add(new FeatureInfo(id, previousStringLength, gmlString.Length - previousStringLength, itemBoundingBox));
                }
            }
            cacheData.Xml = gmlString.ToString();

            return cacheData;
        }

        private void AppendGeometry(StringBuilder gmlString, SFSDataItem item)
        {
            // In certification mode the geometry sits in a gml element named after the layer type,
            // such as gml:polygonProperty; otherwise it sits in a plain Geom element.
            if (CERTIFICATION_MODE)
            {
                gmlString.AppendFormat("<gml:{0}>", GeometryPropertyName);
                item.AppendGeometry(gmlString);
                gmlString.AppendFormat("</gml:{0}>", GeometryPropertyName);
            }
            else
            {
                gmlString.AppendFormat("<Geom>");
                item.AppendGeometry(gmlString);
                gmlString.AppendFormat("</Geom>");
            }
        }

        private string GetGeometryPropertyName()
        {
            switch (GeometryType)
            {
                case LayerType.Unknown:
                    return "unknownProperty";
                case LayerType.Point:
                    return "pointProperty";
                case LayerType.Line:
                    return "lineStringProperty";
                case LayerType.Polygon:
                    return "polygonProperty";
                case LayerType.Multipoint:
                    return "multiPointProperty";
                case LayerType.Multiline:
                    return "multiLineStringProperty";
                case LayerType.Multipolygon:
                    return "multiPolygonProperty";
                default:
                    throw new NotSupportedException(GeometryType.ToString());
            }
        }

        /// <summary>
        /// Converts string into a cacheData.
        /// </summary>
        /// <param name="data">Dataset with data.</param>
        /// <param name="boundingBox">Bounding box of cache.</param>
        /// <returns>
        /// New cache data.
        /// </returns>
        public virtual CacheData ConvertToCacheData(string input, LayerBlock boundingBox)
        {
            StringBuilder newXml = new StringBuilder(input.ToString());
            // Every character below space, including tab, CR and LF, becomes a space, so the
            // length stays the same: "a\r\nb" becomes "a  b".
            for (int i = 0; i < newXml.Length; i++)
            {
                if (newXml[i] < ' ')
                    newXml[i] = ' ';
            }

            CacheData cacheData = new CacheData(boundingBox)
            {
                Xml = newXml.ToString()
            };
            // Runs after Xml is assigned, so it sees the cleaned text.
            cacheData.CalculateBoundingBoxSection();
            return cacheData;
        }

        public static string WFSXmlHeader
        {
            get
            {
                return XML_HEADER;
            }
        }

        public static string WFSXmlHeaderCert
        {
            get
            {
                return XML_HEADER_CERT;
            }
        }

        /// <summary>
        /// Closes the collection element that each header opens.
        /// </summary>
        public static string WFSXmlFooter
        {
            get
            {
                return XML_FOOTER;
            }
        }

        public static string WFSXmlHeaderPre45
        {
            get
            {
                return XML_HEADER_PRE45;
            }
        }

    }
}
