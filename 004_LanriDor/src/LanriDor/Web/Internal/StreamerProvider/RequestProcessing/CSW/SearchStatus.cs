/*
 * Serializes to a SearchStatus element in the CSW namespace whose only content is a timestamp
 * attribute.
 */
using System;
using System.Xml.Serialization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    [XmlRoot(Namespace = "http://www.opengis.net/cat/csw/2.0.2")]
    public class SearchStatus
    {
        [XmlAttribute]
        public DateTime timestamp
        {
            get;
            set;
        }
    }
}
