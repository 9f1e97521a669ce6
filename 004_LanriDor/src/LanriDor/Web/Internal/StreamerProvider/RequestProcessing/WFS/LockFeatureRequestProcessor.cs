/*
 * Handles a WFS LockFeature request by parsing it into layers, an expiry and a lock action, and
 * checking the caller's permission on those layers. It then asks the shared LockManager to create
 * a lock file for every requested layer and writes back an XML response carrying the new lock id.
 * If any layer is already locked, AcquireLock throws and no response body is written here.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Filter;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    /// <summary>
    /// Processes the LockFeature Request
    /// </summary>
    public class LockFeatureRequestProcessor : WFSRequestProcessor
    {
        #region Const Members

        /// <summary>
        /// XML body of the response; its single placeholder receives the lock Guid, formatted with
        /// the invariant culture in HandleRequest.
        /// </summary>
        private const string RESPONSE_TEMPLATE =
        #region XmlResponse
 @"<WFS_LockFeatureResponse
xmlns='http://www.opengis.net/wfs' 
xmlns:sfs='http://www.sfs.example/sfs-schema'
xmlns:gml='http://www.opengis.net/gml'
xmlns:wfs='http://www.opengis.net/wfs'
xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
xsi:schemaLocation='http://www.opengis.net/wfs http://schemas.opengis.net/wfs/1.1.0/WFS.xsd http://www.opengis.net/gml http://schemas.opengis.net/gml/2.1.2/feature.xsd'
>
<LockId>{0}</LockId>
</WFS_LockFeatureResponse>";
        #endregion XmlResponse

        #endregion Const Members

        #region Public Functions

        public LockFeatureRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString)
        {
        }

        public override async System.Threading.Tasks.Task HandleRequest()
        {
            LockFeatureRequestParameters requestParameters = new LockFeatureRequestParameters(Context, PostBodyString);
            AuthorizedLayers = requestParameters.Layers;
            // Runs before the lock is built and acquired, so the permission check happens before
            // any lock file is created.
            DemandPermission(requestParameters.Layers);
            // The lock records only layer names; LockManager turns each name into one lock file
            // path.
            Lock @lock = new Lock() { Expiry = requestParameters.Expiry, LockAction = requestParameters.LockAction, Layers = requestParameters.Layers.ConvertAll<string>(l => l.Name) };
            // All-or-nothing: if one layer cannot be locked, files already written for the others
            // are deleted and a StreamerException propagates from here.
            Guid lockId = LockManager.Instance.AcquireLock(@lock);
            // The Guid is formatted with the invariant culture, so the LockId text does not depend
            // on the server's culture settings.
            await Context.Response.WriteAsync(string.Format(CultureInfo.InvariantCulture, RESPONSE_TEMPLATE, lockId));
        }
        #endregion Public Functions
    }
}
