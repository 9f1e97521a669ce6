/*
 * Decides whether an HTTP client already holds a current copy of a layer's content, using
 * If-Modified-Since and a modify date kept in the layer's properties. IsClientCached refreshes a
 * layer's details at most about once a minute through ReloadLayerDetails, then writes caching
 * headers and compares dates in RequestIsValidOnClient. The per-layer check times sit in a static
 * dictionary shared by every instance, and one static lock serializes the reloads for all layers.
 * Context must be set, since every header read and write goes through it.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    public class HttpCacheManager
    {
        /// <summary>
        /// Last time each layer's details were rechecked, shared across all requests; MinValue
        /// means never checked.
        /// </summary>
        private static ConcurrentDictionary<LanriDor.Settings.Layer, DateTime> ModifyDateLastCheck = new ConcurrentDictionary<LanriDor.Settings.Layer, DateTime>();
        private static object modifyDateRecheck = new object();
        private HttpContext Context { get; set; }

        public HttpCacheManager(HttpContext context = null)
        {
            Context = context;
        }

        /// <summary>
        /// Returns true and sets status 304 when the client's copy is current. Returns false before
        /// writing any header if the reload fails, or after writing the caching headers if no
        /// modify date is stored.
        /// </summary>
        public bool IsClientCached(LanriDor.Settings.Layer layer, string guidPropertyName, int cacheDurationInHours)
        {
            // Seeding with MinValue makes the first call for a layer always pass the one-minute
            // test below.
            ModifyDateLastCheck.TryAdd(layer, DateTime.MinValue);

            if (ModifyDateLastCheck[layer] < DateTime.UtcNow.AddMinutes(-1))
            {
                lock (modifyDateRecheck)
                {
                    // Checked again inside the lock so a thread that waited while another one
                    // reloaded does not reload a second time.
                    if (ModifyDateLastCheck[layer] < DateTime.UtcNow.AddMinutes(-1))
                    {
                        // A failed reload leaves the timestamp unchanged, so the next request
                        // tries again.
                        if (!ReloadLayerDetails(layer, guidPropertyName))
                            return false;
                        ModifyDateLastCheck[layer] = DateTime.UtcNow;
                    }
                }
            }

            // For example, 24 hours gives max-age=86400.
            Context.Response.Headers.Add("Cache-Control", $"max-age={(long)TimeSpan.FromHours(cacheDurationInHours).TotalSeconds}");
            Context.Response.Headers.Add("Expires", DateTime.UtcNow.AddHours(cacheDurationInHours).ToString("R"));

            var contentModified = DateTime.MinValue;
            // Only KeyNotFoundException is caught; when it is thrown, contentModified stays
            // MinValue and the method returns false below.
            try
            {
                contentModified = (DateTime)layer.Properties[LayerProperties.GUID_ModifyDate];
            }
            catch (System.Collections.Generic.KeyNotFoundException) { }

            if (DateTime.MinValue.Equals(contentModified))
            {
                return false;
            }

            // The header is formatted from the stored UTC value. On Linux that value is then
            // converted to local time before it is compared.
            var lastModifiedHeader = contentModified.ToString("R");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                contentModified = contentModified.ToLocalTime();
            }

            Context.Response.Headers.Add("Last-Modified", lastModifiedHeader);

            bool isClientCached = RequestIsValidOnClient(contentModified);
            if (isClientCached)
            {
                Context.Response.StatusCode = StatusCodes.Status304NotModified;
            }

            return isClientCached;
        }

        /// <summary>
        /// Returns true without contacting the provider when guidPropertyName is null. Otherwise it
        /// compares the GUID stored under that property (Guid.Empty if absent) with the provider's
        /// current GUID. On a mismatch or a missing modify date, it reloads attributes, bounding
        /// boxes and properties, and stamps the new property set with the current UTC time as its
        /// modify date.
        /// </summary>
        private bool ReloadLayerDetails(LanriDor.Settings.Layer layer, string guidPropertyName)
        {
            if (guidPropertyName == null)
                return true;

            var layerGUID = new Guid();
            if (layer.Properties.ContainsKey(guidPropertyName))
            { // Try to convert stored GUID string
                // Guid.Parse throws if the stored value is null or not in GUID form.
                layerGUID = Guid.Parse(layer.Properties[guidPropertyName]?.ToString());
            }

            using (var LP = layer.DataSource.GetAdapterInstance<ILayerProvider>())
            {
                LP.OpenConnection(layer.ID, layer.Name, layer.FullPath, false);
                var layerGUIDCurrent = LP.GetGuid();
                // An empty GUID from the provider means change detection is unavailable, so the
                // caller reports not cached.
                if (layerGUIDCurrent == Guid.Empty) // Not supported fail
                    return false;
                if (layerGUIDCurrent != layerGUID || !layer.Properties.ContainsKey(LayerProperties.GUID_ModifyDate))
                {
                    layer.Attributes = LP.GetAttributes();
                    layer.BoundingBoxOriginal = LP.GetBoundingBox();
                    layer.LatLonBoundingBox = LP.GetLatLonBoundingBox();
                    
                    LanriDor.SFSDataAdapters.SerializableStringDictionary<object> props = LP.GetLayerProperties();
                    props[LayerProperties.GUID_ModifyDate] = DateTime.UtcNow;
                    // The whole property set is replaced, so earlier entries the provider does not
                    // return are dropped.
                    layer.Properties = props;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when the header is present, parses with DateTime.TryParse, and is at or after
        /// the content date; an unparsable header counts as not cached.
        /// </summary>
        private bool RequestIsValidOnClient(DateTime contentModified)
        {
            var modSinceHeader = Context.Request.Headers["If-Modified-Since"];
            if (!string.IsNullOrEmpty(modSinceHeader) && contentModified != DateTime.MinValue
                && DateTime.TryParse(modSinceHeader, out var modSince)
                && modSince >= contentModified)
                return true;
            return false;
        }

        /// <summary>
        /// Only checks that If-Modified-Since is present and parses; the date itself is not
        /// compared.
        /// </summary>
        private bool RequestIsClientCached()
        {
            var modSinceHeader = Context.Request.Headers["If-Modified-Since"];
            if (!string.IsNullOrEmpty(modSinceHeader)
                && DateTime.TryParse(modSinceHeader, out var modSince))
                return true;
            return false;
        }

    }
}
