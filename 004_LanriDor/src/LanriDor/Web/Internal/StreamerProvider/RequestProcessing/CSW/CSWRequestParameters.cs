/*
 * Adapts the shared request-parameter parsing to catalog requests, where layer names arrive under
 * the "typeNames" key. Layer validation and the POST XPath query are not supported at this level
 * and throw NotSupportedException. A subclass that reads POST bodies, such as
 * DescribeRecordRequestParameters, overrides XPathQuery.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public class CSWRequestParameters : RequestParameters
    {
        public CSWRequestParameters(HttpContext context, string postBodyString) : base(context, postBodyString)
        {
        }

        protected override string LayerNameKey { get { return "typeNames"; } }

        protected override bool IsLayerValid(Layer layer)
        {
            throw new NotSupportedException();
        }

        protected override string XPathQuery
        {
            get { throw new NotSupportedException("Please override XPathQuery to support post requests"); }
        }

        protected override List<Layer> ValidateLayerList(IEnumerable<string> requestedLayerNames, bool throwOnInvalid)
        {
            foreach (var name in requestedLayerNames)
            {
                // Splitting on ':' and taking the last piece strips a namespace prefix:
                // "csw:Record" gives "Record", while an unprefixed name is kept whole.
                var parts = name.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);
                var nameToSearch = parts[parts.Length - 1];
            }

            return null;
        }
    }
}
