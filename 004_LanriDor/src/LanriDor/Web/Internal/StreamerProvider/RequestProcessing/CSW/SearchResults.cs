/*
 * Serializes a search result as a SearchResults element in the CSW namespace, with the match
 * counts, query and next position as attributes. Each of the three record lists is written as a
 * run of Record, SummaryRecord or BriefRecord elements with no wrapper. The constructor sets all
 * three to empty lists, so a list left empty adds no elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using LanriDor.SFSDataAdapters.Filter;
using Catalog.Model;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    [XmlRoot(Namespace = "http://www.opengis.net/cat/csw/2.0.2")]
    public class SearchResults
    {
        public SearchResults()
        {
            Records = new List<FullRecordDTO>();
            SummaryRecords = new List<SummaryRecordDTO>();
            BriefRecords = new List<BriefRecordDTO>();
        }

        [XmlAttribute]
        public int numberOfRecordsMatched
        {
            get;
            set;
        }

        [XmlAttribute]
        public int numberOfRecordsReturned
        {
            get;
            set;
        }

        [XmlAttribute]
        public string searchQuery
        {
            get;
            set;
        }

        [XmlAttribute]
        public int nextRecord
        {
            get;
            set;
        }

        [XmlElement("Record")]
        public List<FullRecordDTO> Records
        {
            get;
            set;
        }

        [XmlElement("SummaryRecord")]
        public List<SummaryRecordDTO> SummaryRecords
        {
            get;
            set;
        }

        [XmlElement("BriefRecord")]
        public List<BriefRecordDTO> BriefRecords
        {
            get;
            set;
        }
    }
}
