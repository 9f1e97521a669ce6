/*
 * Defines the root of a GetRecords answer in the CSW 2.0.2 namespace, declaring the dc, dct, csw
 * and ows prefixes and pairing the search results with a status that carries the UTC time of
 * construction.
 */
using System;
using System.Web;
using System.Xml.Serialization;
using Catalog.Model;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    [XmlRoot(Namespace="http://www.opengis.net/cat/csw/2.0.2")]
    public class GetRecordsResponse
    {
        public GetRecordsResponse()
        {
            xmlns = new XmlSerializerNamespaces();
            xmlns.Add("dc", "http://purl.org/dc/elements/1.1/");
            xmlns.Add("dct", "http://purl.org/dc/terms/");
            xmlns.Add("csw", "http://www.opengis.net/cat/csw/2.0.2");
            xmlns.Add("ows", "http://www.opengis.net/ows");

            // Creating SearchResults here lets the processor set counts and add records without
            // null checks.
            SearchResults = new SearchResults();
            SearchStatus = new SearchStatus{timestamp = DateTime.UtcNow};
        }
     
        public SearchStatus SearchStatus { get; set; }
        public SearchResults SearchResults { get; set; }

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns;
    }
}
