/*
 * Extends the brief record: after identifier, title and type it writes format, relation, modified
 * and abstract, taking format and relation from custom fields queried by name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class SummaryRecordDTO : BriefRecordDTO
    {
        public SummaryRecordDTO() : base()
        {
        }

        public SummaryRecordDTO(Catalog.Model.SpatialItem item, IList<Catalog.Model.CustomField> customFields, List<string> requestedElements) : base(item, customFields, requestedElements)
        {
         }
    

        public override void WriteRequiredProperties(XmlWriter writer)
        {
            base.WriteRequiredProperties(writer);

            // A missing custom field falls back to an empty string, which WriteElementString then
            // skips, so the element is left out rather than written empty.
            object format = GetCustomFieldValueByName("dc:format") ?? String.Empty;
            WriteElementString(writer,"format", "http://purl.org/dc/elements/1.1/", format.ToString());
            object relation = GetCustomFieldValueByName("dc:relation") ?? String.Empty;
            WriteElementString(writer,"relation", "http://purl.org/dc/elements/1.1/", relation.ToString());
            WriteElementString(writer,"modified", "http://purl.org/dc/terms/", modified);
            WriteElementString(writer,"abstract", "http://purl.org/dc/terms/", this.@abstract);

        }
    }
}
