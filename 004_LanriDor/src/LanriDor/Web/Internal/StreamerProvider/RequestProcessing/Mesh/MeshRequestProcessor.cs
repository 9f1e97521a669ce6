/*
 * Shared base for mesh streaming processors, all at version 1.0.0. HandleMeshRequest accepts
 * exactly one authorized layer, records a session check-in and compares the client's GUID with the
 * layer's. It then fetches the block bytes through the SLMC provider, keyed by the lowercased
 * request URL. The response is the layer GUID alone, the GUID followed by the data, or the data
 * alone, and every written chunk is added to the layer statistics.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using static IxvaTo.Common.Localization.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh
{
    public abstract class MeshRequestProcessor : RequestProcessor
    {
        private static Dictionary<Layer, DateTime> ModifyDateLastCheck = new Dictionary<Layer, DateTime>();
        public static readonly Version Version_1_0_0 = new Version(1, 0, 0);
        /// <summary>
        /// A new list is created on each read.
        /// </summary>
        protected override List<Version> SupportedVersionList => new List<Version>() { Version_1_0_0 };

        public MeshRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString) 
        {
            // Capabilities output is left out of the long cache lifetime. 61320 hours is 2555
            // days, or seven 365-day years.
            if (GetType() != typeof(GetCapabilitiesRequestProcessor))
                Settings.SetCacheExpiration(context, DateTime.UtcNow.AddHours(61320));// expire in 7 years
        }

        protected async Task HandleMeshRequest(string errorCode, string contentType)
        {
            Stopwatch st = Stopwatch.StartNew();
            MeshRequestParameters requestParams = new MeshRequestParameters(Context, PostBodyString);
            var layers = requestParams.Layers;
            
            // No validated layer is reported as missing read permission; more than one is rejected
            // as too complex.
            if (layers.Count == 0)
                throw new NotSupportedException(L.@_("Streaming_MissingReadPerms"));
            
            if (layers.Count > 1)
                throw new NotSupportedException(L.@_("StreamingMesh_ComplexRequest"));

            AuthorizedLayers = layers;
            Layer layer = layers.First(); // we need only one layer to write to the response
            ConcurrentUsersManager.SessionCheckin(Context, layer.CatalogItem);

            // This is set only when the client sent the current GUID; the 16 GUID bytes then
            // precede the block data.
            bool prependGuidToReponse = false;

            // check the Guid the client already has
            if (requestParams.Guid != Guid.Empty)
            {
                // if the Guid differs from the layer's Guid - simply return the layer's Guid
                if (requestParams.Guid != Guid.Parse(layer.Properties[LayerProperties.Mesh_GUID]?.ToString()))
                {
                    // A client GUID that differs from the layer's gets only the layer's 16-byte
                    // GUID and no block data. Guid.Parse throws if the property is null or
                    // malformed.
                    Context.Response.ContentType = contentType;
                    var guidBytes = Guid.Parse(layer.Properties[LayerProperties.Mesh_GUID]?.ToString()).ToByteArray();
                    UpdateStatistics(layer, guidBytes.Length);
                    await Context.Response.Body.WriteAsync(guidBytes, 0, guidBytes.Length);
                    return;
                }
                prependGuidToReponse = true;
            }

            if (SGCustomMiddlewares.SGServerInit.DEBUG_3DML_REQUESTS)
            {
                st.Start();
            }
            // A null result and empty data both end in the StreamerException below, carrying the
            // caller's error code.
            var data = (await SLMCProvider.SLMC.WriteData(
                Context, SLMCProvider.SLMCRequestType.Mesh3DML, layer.CatalogItem,
                Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Context.Request).ToLower(), null))?.Data;

            if (SGCustomMiddlewares.SGServerInit.DEBUG_3DML_REQUESTS)
            {
                TimeSpan elapsed = st.Elapsed;
                Logger.Admin($"Debug 3DML request [3DMLGetMesh]: {elapsed}, URL: {Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Context.Request)}");
            }

            if (data == null || data.Length == 0)
                throw new StreamerException(L.@_("StreamingMesh_BlockNotFound"), errorCode);

            // must write content-type header after we write record from memory (if situation when we need to re-generate blob)
            Context.Response.ContentType = contentType;

            if (prependGuidToReponse)
            {
                var guidBytes = Guid.Parse(layer.Properties[LayerProperties.Mesh_GUID]?.ToString()).ToByteArray();
                UpdateStatistics(layer, guidBytes.Length);
                await Context.Response.Body.WriteAsync(guidBytes, 0, guidBytes.Length);
            }

            // Statistics count the bytes before the write, so a failed write is still counted.
            UpdateStatistics(layer, data.Length);
            if (SGCustomMiddlewares.SGServerInit.DEBUG_3DML_REQUESTS)
            {
                st.Reset();
            }
            await Context.Response.Body.WriteAsync(data, 0, data.Length);
            if (SGCustomMiddlewares.SGServerInit.DEBUG_3DML_REQUESTS)
            {
                TimeSpan elapsed = st.Elapsed;
                Logger.Admin($"Debug 3DML request [3DMLWriteResponse]: {elapsed}, URL: {Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Context.Request)}");
            }
        }

    }
}
