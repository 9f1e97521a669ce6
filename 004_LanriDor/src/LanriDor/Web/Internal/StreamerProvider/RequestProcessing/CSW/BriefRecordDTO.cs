/*
 * Produces the smallest record form: WriteRequiredProperties writes the identifier and title, then
 * a numeric type code picked from Item.Type. Each element goes through the base
 * WriteElementString, so empty values are dropped and the requested-element filter applies.
 * SummaryRecordDTO and FullRecordDTO build on this by calling this method first and appending
 * their own elements after it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using Catalog.Model;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class BriefRecordDTO : RecordDTO
    {

        public BriefRecordDTO() : base()
        {
        }

        /// <summary>
        /// Passes everything to RecordDTO, which fills the fields and keeps item for the type
        /// lookup below.
        /// </summary>
        public BriefRecordDTO(SpatialItem item, IList<CustomField> customFields, List<string> requestedElements) :base(item, customFields, requestedElements)
        {
        }

        public override void WriteRequiredProperties(XmlWriter writer)
        {
            WriteElementString(writer,"identifier", "http://purl.org/dc/elements/1.1/", identifier);
            WriteElementString(writer,"title", "http://purl.org/dc/elements/1.1/", title);
            // The code is turned into text with ToString, so for a Mesh item the element reads 38.
            int typeNumber = GetTypeNumber();
            WriteElementString(writer,"type", "http://purl.org/dc/elements/1.1/", typeNumber.ToString());
        }

        private int GetTypeNumber()
        {
            switch(Item.Type)
            {
                case SpatialItemType.Feature:
                case SpatialItemType.Mesh:
                    return 38;
                case SpatialItemType.Globe:
                case SpatialItemType.Elevation:
                case SpatialItemType.Geography:
                case SpatialItemType.GPX:
                    return 26;
                case SpatialItemType.Collection:
                    return 29; 
                case SpatialItemType.Imagery:
                case SpatialItemType.MapProjection:
                case SpatialItemType.FlatRaster:
                case SpatialItemType.Raster:
                case SpatialItemType.PointCloud:
                    return 36;
                case SpatialItemType.AGKLayer:
                    return 28;
                case SpatialItemType.Annotation:
                case SpatialItemType.Tile:
                    return 40;
                case SpatialItemType.Service:
                case SpatialItemType.Widget:
                    return 100;
                // Any enum value not listed above gets 999.
                default:
                    
                    return 999;
            }
        }
    }
}
