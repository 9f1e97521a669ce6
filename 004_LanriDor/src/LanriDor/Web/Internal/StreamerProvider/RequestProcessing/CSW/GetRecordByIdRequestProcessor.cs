/*
 * Serves a CSW GetRecordById request. Each requested id is resolved to a layer of the current
 * server site, and ids that give no catalog item are dropped. The remaining items are filtered
 * through read authorization. They are then written either in the application data format or as a
 * GetRecordByIdResponse serialized to XML, with one summary record per item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using IxvaTo.Common;
using LanriDor.Settings;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetRecordByIdRequestProcessor : CSWRequestProcessor
    {
        public GetRecordByIdRequestProcessor(HttpContext context, Version version, String postBodyString)
            : base(context, version, postBodyString)
        {
        }

        public async override Task HandleRequest()
        {
            var requestParameters = new GetRecordByIdRequestParameters(Context, PostBodyString);

            AuthorizedLayers = requestParameters.Layers;
            // The records named by their identifiers (name_id, as GetRecords gives them) that the caller may read.
            var site = SFSSettings.Instance.GetCurrentServerSite(Context);
            var items = SFSSettings.Instance.AuthorizeLayersAccess(LayerAccessType.Read,
                requestParameters.Id.Select(id => SFSSettings.Instance.GetLayer(site, id)?.CatalogItem).Where(x => x != null).ToList(), Context, true);
            if (requestParameters.OutputFormat == GetRecordByIdOutputFormat.ApplicationCatalogData)
            {
                await OutputApplicationData(items.ToArray());
            }
            else
            {
                // The XML form includes the enabled custom fields in each record.
                await OutputApplicationXml(items.ToArray(), CatalogAPI.Instance.GetEnabledCustomFields());
            }
        }

        private async Task OutputApplicationXml(SpatialItem[] spatialItems, IList<CustomField> customFields)
        {
            var response = new GetRecordByIdResponse();

            foreach (var item in spatialItems)
            {
                // The element-name list is passed as null, so each summary record is built without
                // a caller-chosen element list.
                var summaryRecord = new SummaryRecordDTO(item, customFields, null);
                response.Records.Add(summaryRecord);
            }

            Context.Response.ContentType = "application/xml";
            var s = new XmlSerializer(typeof(GetRecordByIdResponse));
            var stringWriter = "";
            // The whole document is serialized to a string first and only then written to the
            // response.
            using (StringWriter textWriter = new StringWriter())
            {
                s.Serialize(textWriter, response);
                stringWriter = textWriter.ToString();
            }

            await Context.Response.WriteAsync(stringWriter);
        }


    }
}
