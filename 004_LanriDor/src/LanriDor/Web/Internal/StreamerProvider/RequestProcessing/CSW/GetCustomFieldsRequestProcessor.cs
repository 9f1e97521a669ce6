/*
 * Returns the catalog's enabled custom fields in the application data format, without parsing any
 * request parameters.
 */
using System;
using System.Threading.Tasks;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class GetCustomFieldsRequestProcessor : CSWRequestProcessor
    {
        public GetCustomFieldsRequestProcessor(HttpContext context, Version version, String postBodyString)
            : base(context, version, postBodyString)
        {

        }

        public async override Task HandleRequest()
        {
            var customFields = CatalogAPI.Instance.GetEnabledCustomFields();
            await OutputApplicationData(customFields);

        }
    }
}
