/*
 * Collects the outcome of a WFS transaction and writes it as a text/xml response. The outcome is
 * the handle, the insert, update and delete counts, and the inserted feature ids grouped by key.
 * Render picks a 1.0.0 or 1.1.0 layout, and both fill a fixed template with String.Format under
 * the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class TransactionRequestResponse
    {
        /// <summary>
        /// Placeholders: {0}, {1} and {2} are the inserted, updated and deleted counts, {3} is the
        /// insert results and {4} is the handle. Any literal brace added to the template must be
        /// doubled for String.Format.
        /// </summary>
        const string RESPONSE_TEMPLATE_V11 = "<?xml version='1.0' ?>\r\n" +
          "<wfs:TransactionResponse\r\n" +
          "    version='1.1.0'\r\n" +
          "    xmlns:sfs='http://www.brinetro.com/sfs-schema'\r\n" +
          "    xmlns:wfs='http://www.opengis.net/wfs'\r\n" +
          "    xmlns:gml='http://www.opengis.net/gml'\r\n" +
          "    xmlns:ogc='http://www.opengis.net/ogc'\r\n" +
          "    xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'\r\n" +
          "    xsi:schemaLocation='http://www.opengis.net/wfs http://schemas.opengis.net/wfs/1.1.0/WFS.xsd http://www.opengis.net/gml http://schemas.opengis.net/gml/2.1.2/feature.xsd'\r\n" +
          ">\r\n" +
          "    <wfs:TransactionSummary handle='{4}'>\r\n" +
          "        <wfs:totalInserted>{0}</wfs:totalInserted>\r\n" +
          "        <wfs:totalUpdated>{1}</wfs:totalUpdated>\r\n" +
          "        <wfs:totalDeleted>{2}</wfs:totalDeleted>\r\n" +
          "    </wfs:TransactionSummary>\r\n" +
          "    <wfs:InsertResults>\r\n" +
          "        {3}\r\n" +
          "    </wfs:InsertResults>\r\n" +
          "</wfs:TransactionResponse>";

        /// <summary>
        /// Placeholders: {0} is the insert result blocks and {1} is the handle; the status is
        /// always SUCCESS.
        /// </summary>
        const string RESPONSE_TEMPLATE_V10 = "<?xml version='1.0' ?>\r\n" +
            "<wfs:WFS_TransactionResponse\r\n" +
            "    version='1.0.0'\r\n" +
            "    xmlns:wfs='http://www.opengis.net/wfs'\r\n" +
            "    xmlns:ogc='http://www.opengis.net/ogc'\r\n" +
            "    xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'\r\n" +
            "    xsi:schemaLocation='http://www.opengis.net/wfs http://schemas.opengis.net/wfs/1.0.0/WFS-transaction.xsd'>\r\n" +
            "{0}\r\n" +
            "<wfs:TransactionResult handle='{1}'>\r\n" +
            "    <wfs:Status>\r\n" +
            "        <wfs:SUCCESS/>\r\n" +
            "    </wfs:Status>\r\n" +
            "</wfs:TransactionResult>\r\n" +
            "</wfs:WFS_TransactionResponse>\r\n";

        HttpContext Context { get; set; }
        public TransactionRequestResponse(HttpContext context)
        {
            Context = context;
            InsertedIds = new Dictionary<string, List<string>>();
        }
        public string TransactionHandle { get; set; }

        public int TotalInserted { get; set; }
        public int TotalDeleted { get; set; }
        public int TotalUpdated { get; set; }

        /// <summary>
        /// Created in the constructor and replaceable only inside the class, so callers can add to
        /// it without a null check. Each key maps to the feature ids inserted under it.
        /// </summary>
        public Dictionary<string, List<string>> InsertedIds { get; private set; }

        /// <summary>
        /// Any version other than 1.0.0 falls through to the 1.1.0 layout. The returned task ends
        /// when the response is written.
        /// </summary>
        public Task Render(Version version)
        {
            Context.Response.ContentType = "text/xml";
            // Version overloads ==, so this compares values, and a separately parsed 1.0.0 matches
            // too.
            if (version == WFSRequestProcessor.Version_1_0_0)
            {
                return RenderV100();
            }
            else
            {
                return RenderV110();
            }
        }

        async Task RenderV110()
        {
            var insertBuilder = new StringBuilder();
            // The 1.1.0 layout flattens all groups and drops the keys:
            // {"a":["f1","f2"],"b":["f3"]} gives three Feature elements.
            foreach (var id in InsertedIds.Keys)
            {
                foreach (var fid in InsertedIds[id])
                {
                    insertBuilder.AppendFormat("<wfs:Feature><ogc:FeatureId fid='{0}'/></wfs:Feature>", fid);
                }
            }
            // Counts are formatted with the invariant culture; with no inserts, {3} becomes an
            // empty string.
            await Context.Response.WriteAsync(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                RESPONSE_TEMPLATE_V11, TotalInserted, TotalUpdated, TotalDeleted, insertBuilder, TransactionHandle));
        }


        async Task RenderV100()
        {
            var insertBuilder = new StringBuilder();
            // The 1.0.0 layout writes one InsertResult per key, using the key as its handle and
            // ending each with a newline. A key with no ids still produces an empty element.
            foreach (var handle in InsertedIds.Keys)
            {
                var keysBuilder = new StringBuilder();
                insertBuilder.Append("<wfs:InsertResult handle='" + handle + "'>");
                foreach (var id in InsertedIds[handle])
                {
                    keysBuilder.AppendFormat("<ogc:FeatureId fid='{0}'/>", id);
                }
                insertBuilder.Append(keysBuilder);
                insertBuilder.Append("</wfs:InsertResult>");
                insertBuilder.AppendLine();
            }

            await Context.Response.WriteAsync(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                RESPONSE_TEMPLATE_V10, insertBuilder, TransactionHandle));
        }
    }
}
