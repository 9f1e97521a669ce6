/*
 * FullRecordDTO is the largest record form: it writes everything SummaryRecordDTO writes, then
 * isReferencedBy and date, in that order. BoundingBoxDTO and PositionType2D carry a region's
 * extent into XML as a lower and an upper corner. Each corner is written as one text value holding
 * two numbers.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using Catalog.Model;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class FullRecordDTO : SummaryRecordDTO
    {
        public FullRecordDTO() : base()
        {
        }

        public FullRecordDTO(SpatialItem item, IList<CustomField> customFields, List<string> requestedElements) : base(item, customFields, requestedElements)
        { 
        }


        public override void WriteRequiredProperties(XmlWriter writer)
        {
            // Base output must come first so that each record's elements follow the brief, then
            // summary, then full order.
            base.WriteRequiredProperties(writer);
            WriteElementString(writer,"isReferencedBy", "http://purl.org/dc/terms/", isReferencedBy);
            WriteElementString(writer,"date", "http://purl.org/dc/elements/1.1/", date);
        }
    }

    [XmlRoot(Namespace = "http://www.opengis.net/ows", ElementName = "WGS84BoundingBox")]
    public class BoundingBoxDTO
    {
        public BoundingBoxDTO()
        {
        }

        /// <summary>
        /// The lower corner pairs the left X with the bottom Y, and the upper corner pairs the
        /// right X with the top Y, so a region from (0, 10) at top left to (5, 2) at bottom right
        /// gives 0 2 and 5 10.
        /// </summary>
        public BoundingBoxDTO(Region bbox)
        {
            LowerCorner = new PositionType2D() { X = bbox.TopLeftX, Y = bbox.BottomRightY };
            UpperCorner = new PositionType2D() { X = bbox.BottomRightX, Y = bbox.TopLeftY };
        }

        public PositionType2D LowerCorner { get; set; }

        public PositionType2D UpperCorner { get; set; }
    }

    public class PositionType2D : IXmlSerializable
    {
        public double X { get; set; }
        public double Y { get; set; }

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
            writer.WriteValue(X);
            writer.WriteValue(" ");
            writer.WriteValue(Y);
        }

        public PositionType2D()
        {
        }
    }
}
