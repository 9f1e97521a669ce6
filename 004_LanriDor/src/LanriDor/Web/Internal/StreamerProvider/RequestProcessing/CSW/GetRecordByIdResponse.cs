/*
 * Defines the XML root for GetRecordById answers in the CSW 2.0.2 namespace, declaring the dc,
 * dct, csw and ows prefixes on it and writing each record as a SummaryRecord element.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    [XmlRoot(Namespace = "http://www.opengis.net/cat/csw/2.0.2")]
    public class GetRecordByIdResponse
    {
        public GetRecordByIdResponse()
        {
            xmlns = new XmlSerializerNamespaces();
            xmlns.Add("dc", "http://purl.org/dc/elements/1.1/");
            xmlns.Add("dct", "http://purl.org/dc/terms/");
            xmlns.Add("csw", "http://www.opengis.net/cat/csw/2.0.2");
            xmlns.Add("ows", "http://www.opengis.net/ows");

            Records = new List<SummaryRecordDTO>();
        }
     
        /// <summary>
        /// The constructor does not set this, so it stays null unless assigned.
        /// </summary>
        public SearchStatus SearchStatus { get; set; }
        
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns;

        [XmlElement(ElementName = "SummaryRecord")]
        public List<SummaryRecordDTO> Records { get; set; }
    }

}
