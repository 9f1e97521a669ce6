/*
 * Base for the three record forms. The constructor copies the fields it needs from a SpatialItem.
 * WriteXml, which XmlSerializer calls because the class implements IXmlSerializable, writes the
 * subclass's required elements, then the coordinate system, then the bounding box. Every element
 * passes through one filter, RequestedElements: null means write everything, and otherwise only
 * names listed as prefix:localName are written. Custom field values are looked up by query name
 * and read from the stored item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using LanriDor.SFSDataAdapters.Filter;
using Catalog.Model;
using System.Globalization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public abstract class RecordDTO : IXmlSerializable
    {
        public abstract void WriteRequiredProperties(XmlWriter writer);

        public RecordDTO()
        {
        }

        public RecordDTO(SpatialItem item, IList<CustomField> customFields, List<string> requestedElements)
        {
            identifier = mapper.CatalogIdToCertificationId(item.CatalogIDDescription.ToString(CultureInfo.InvariantCulture));
           
            title = item.CatalogIDDescription;
            WGS84BoundingBox = DetermineBoundingBoxDTO(item);
            @abstract = item.Description;

            if (item.SourceCreatedAt.HasValue)
            {
                // Both strings hold the UTC calendar day plus a literal Z. Without SourceCreatedAt
                // they stay null and WriteElementString leaves those elements out.
                modified = item.SourceCreatedAt.Value.ToUniversalTime().ToString("yyyy-MM-dd") + "Z";
                date = item.SourceCreatedAt.Value.ToUniversalTime().ToString("yyyy-MM-dd") + "Z";
            }
            isReferencedBy = DetermineIsReferencedBy(item);

            Item = item;
            CustomFieldsDefinitions = customFields;
            RequestedElements = requestedElements;
        }

        private string DetermineIsReferencedBy(SpatialItem item)
        {
            return item.SourcePath;
        }

        private BoundingBoxDTO DetermineBoundingBoxDTO(SpatialItem item)
        {
            if (item.LatLonGeoInformation != null && item.LatLonGeoInformation.BoundingBox != null)
            {
                return new BoundingBoxDTO(item.LatLonGeoInformation.BoundingBox);
            }

            return null;
        }

        /// <summary>
        /// Returns the value of the first definition whose QueryName equals name, read from Item
        /// through its BackingProperty, or null when none matches.
        /// </summary>
        protected object GetCustomFieldValueByName(String name)
        {
            foreach(CustomField cf in CustomFieldsDefinitions)
            {
                if (cf.QueryName == name)
                {
                    return cf.BackingProperty.GetValue(Item, null);
                }
            }

            return null;
        }

        private IList<CustomField> CustomFieldsDefinitions { get; set; }
        private List<string> RequestedElements { get; set; }

        private static FilterToCatalogMapper mapper = new FilterToCatalogMapper();


        public string identifier { get; private set; }
        public string title { get; private set; }
        [XmlElement(ElementName="WGS84BoundingBox")]
        public BoundingBoxDTO WGS84BoundingBox { get; private set; }
        public List<string> subject { get; private set; }
        public string modified { get; private set; }
        public string date { get; private set; }
        public string @abstract { get; private set; }
        public string isReferencedBy { get; private set; }

        protected SpatialItem Item { get; private set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            throw new NotImplementedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            WriteRequiredProperties(writer);
            WriteCoordinateSystem(writer);
            WriteBoundingBox(writer);
        }

        protected void WriteCoordinateSystem(XmlWriter writer)
        {
            // Without a projection no SupportedCRS element is written; when it is written, it
            // holds the WKT text and is subject to the same filter as the other elements.
            if (Item.SourceGeoInformation.Projection == null)
            {
                return;
            }

            string wktString = Item.SourceGeoInformation.Projection.WellKnownText;
            WriteElementString(writer,"SupportedCRS", "http://www.opengis.net/ows", wktString);
        }

        protected void WriteBoundingBox(XmlWriter writer)
        {
            if (WGS84BoundingBox != null)
            {
                // Serialized through BoundingBoxDTO's XmlRoot, so the element comes out as
                // WGS84BoundingBox in the ows namespace, while the filter key checked here is
                // ows:BoundingBox.
                if (RequestedElements == null || RequestedElements.Contains("ows:BoundingBox"))
                {
                    var serializer = new XmlSerializer(typeof(BoundingBoxDTO));
                    serializer.Serialize(writer, WGS84BoundingBox);
                }
            }
        }

        protected void WriteElementString(XmlWriter writer, String localName, String ns, String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                //if a required element is empty, technically we should write and empty element, but XML doesn't allow null attribute values so this would make an invalid document;
                return;
            }
            // The filter key uses whatever prefix the writer has bound to ns. With dc bound to the
            // Dublin Core namespace, title is checked as dc:title. If ns has no prefix in scope,
            // LookupPrefix gives null and the key becomes :title.
            string lookupPrefix = writer.LookupPrefix(ns);
            if (RequestedElements == null || RequestedElements.Contains(lookupPrefix + ":" + localName))
            {
                writer.WriteElementString(localName, ns, value);
            }
        }

    }
}
