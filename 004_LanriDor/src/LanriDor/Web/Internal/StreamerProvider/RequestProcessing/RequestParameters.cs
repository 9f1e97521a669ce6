/*
 * Turns an incoming streaming request into the catalog layers it may use, for subclasses that
 * supply the layer-name key, an XPath for POST bodies and a per-layer validity check. Layers does
 * the work lazily. GetRequestedLayers reads names from the query string on GET or HEAD, or from
 * the XML post body otherwise, and falls back to every layer of the current site when no names are
 * given. ResolveLayer maps each name to a layer. The list is then narrowed by GetCapabilities and
 * category rules, filtered by read permission and cached. An ErrorType response header reports an
 * empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Text.RegularExpressions;
using LanriDor.Security;
using LanriDor.Settings;
using System.IO;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Web;
using System.Globalization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    public abstract class RequestParameters
    {
        /// <summary>
        /// Cache for Layers; null means not computed yet, so the whole resolve-and-authorize pass
        /// runs at most once per instance.
        /// </summary>
        private List<Layer> _layers = null;

        private string _PostBodyString;

        private XmlDocument _postDocument;

        private XmlNamespaceManager _nsManager;

	    
        /// <summary>
        /// Used by ResolveLayer only for names starting with "meshfl_".
        /// </summary>
        private MeshLayerResolver meshLayerResolver = new MeshLayerResolver();

        protected abstract string LayerNameKey { get; }


        /// <summary>
        /// Category ids from the categoryIds query parameter; empty when the parameter is missing,
        /// never null after construction.
        /// </summary>
        public List<long> RequestedCategories
        {
            get; 
            private set;
        }


		protected abstract String XPathQuery { get; }

        protected abstract bool IsLayerValid(Layer layer);

        public RequestParameters(HttpContext context)
        {
            this.Context = context;

            // Example: categoryIds=12, 7,x gives [12, 7]. " 7" passes the trimmed digit check and
            // Int64.Parse accepts the surrounding space, while "x" is dropped. A missing parameter
            // becomes "", which splits to one empty entry and yields an empty list. A digit run
            // too large for Int64 passes the regex and makes Int64.Parse throw from the
            // constructor.
            RequestedCategories = context.Request.Query["categoryIds"].ToString().Split(',')
                     .Where(x => Regex.IsMatch(x.Trim(), "^[0-9]+$"))
                     .Select(y => Int64.Parse(y, CultureInfo.InvariantCulture))
                     .ToList();

        }

        public RequestParameters(HttpContext context, string postBodyString)
            : this(context)
        {
            // The body is only stored here; PostDocument parses it each time it is read.
            _PostBodyString = postBodyString;
        }

	    /// <summary>
	    /// Computed on first read and cached. GetRequestedLayers may throw LayerNotDefinedException
	    /// for an explicitly named layer it cannot resolve, and in that case nothing is cached.
	    /// </summary>
	    public virtual List<Layer> Layers
        {
            get
            {
                if (_layers == null)
                {
                    List<Layer> layers = GetRequestedLayers();
                    layers = layers ?? new List<Layer>();


                    //Specific for GetCapabilities calls when the request contains a Lat/lon layer, 
                    //we should disregard the other layers per spec.
                    var request = this.Context.Request.Query["request"].ToString().Trim().ToLower();
                    // Only GetCapabilities on a path ending in /wmsserver (case-insensitive) keeps
                    // just the IsLatLon layers.
                    if (Regex.IsMatch(this.Context.Request.Path, @"\/wmsserver$", RegexOptions.IgnoreCase) &&
                        request != null &&
                        request.ToLower() == "getcapabilities")
                    {
                        layers = layers.Where(x => x.IsLatLon).ToList();
                    }


                    // Counted after the lat/lon filter but before the category filter. A request
                    // whose layers are all removed by categories therefore later reports
                    // NotAuthorized, not NotDefined.
                    var totalRequestedCount = layers.Count;

                    if (RequestedCategories != null && RequestedCategories.Count > 0)
                    {
                        // A layer with no category is matched as id 0.
                        layers = layers.Where(x => RequestedCategories.Contains(x.CatalogItem.CategoryItem?.Id ?? 0)).ToList();
                    }

                    _layers = AuthenticateRequest(layers);

                    // An ErrorType header already set by earlier code is kept; this block only
                    // adds one when none exists.
                    if (this.Context.Response.Headers["ErrorType"].Count == 0)
                    {
                        if (_layers.Count == 0 && totalRequestedCount > 0)
                        {
                            this.Context.Response.Headers.Add("ErrorType", LayerErrorType.NotAuthorized.ToString());
                        }
                        else if (totalRequestedCount == 0)
                        {
                            this.Context.Response.Headers.Add("ErrorType", LayerErrorType.NotDefined.ToString());
                        }
                    }
                }

                return _layers;
            }
        }

        /// <summary>
        /// Keeps the layers the current user may read, in input order, and sets Editable on each
        /// kept layer from the write check. This changes the Layer objects passed in. Null input
        /// gives an empty list.
        /// </summary>
        protected List<Layer> AuthenticateRequest(List<Layer> inputLayers)
        {
            List<Layer> validatedLayers = new List<Layer>();

            if (inputLayers == null)
            {
                return validatedLayers;
            }

            ServerSite serverSite = SFSSettings.Instance.GetServerSite(Context.Items["site"]?.ToString());

            User sgUser = SFSSettings.Instance.GetSGUser(Context);

            foreach (Layer layer in inputLayers)
            {
                //DO NOT MAKE CHANGES BELOW unless you have a thorough understanding of the Server code base and how access control works!

                //No {READ|DOWNLOAD} capability, no access!
                if (SFSSettings.Instance.IsLayerAllowed(Context, LayerAccessType.Read, layer.CatalogItem, sgUser, true))
                {
                    layer.Editable = SFSSettings.Instance.IsLayerAllowed(Context, LayerAccessType.Write, layer.CatalogItem, sgUser, true);
                    validatedLayers.Add(layer);
                }
            }

            return validatedLayers;
        }


        /// <summary>
        /// Returns the cookie's name only when the parsed cookie is valid and not expired;
        /// otherwise it returns null.
        /// </summary>
        private string GetUsername(HttpContext context)
        {
            CookieDetails cookie = SecurityHelper.ParseCookie(context);
            if (cookie == null)
            {
                return null;
            }
            if (cookie.IsValid && !cookie.IsExpired)
            {
                return cookie.Name;
            }
            return null;
        }


        /// <summary>
        /// HEAD is treated like GET, so both read parameters from the query string rather than the
        /// post body.
        /// </summary>
        protected bool IsGetRequest
        {
            get
            {
                return Context.Request.Method.ToString().ToLower() == "get" || Context.Request.Method.ToLower() == "head";
            }
        }

        /// <summary>
        /// Returns the raw query value unchanged, or the default when it is missing or empty.
        /// </summary>
        protected string ValueOrDefaultFromQueryString(string key, string @default)
        {
            return this.ValueOrDefaultFromQueryString<string>(key, @default, (s) => s);
        }

        /// <summary>
        /// Several values for one key reach convert as one comma-joined string, because
        /// StringValues.ToString joins them. A missing or empty value, or any exception from
        /// convert, yields the default.
        /// </summary>
        protected T ValueOrDefaultFromQueryString<T>(string key, T @default, Func<string, T> convert)
        {
            StringValues value = Context.Request.Query[key];
            if (string.IsNullOrEmpty(value)) return @default;

            try
            {
                return convert.Invoke(value.ToString());
            }
            catch
            {
                return @default;
            }
        }

        /// <summary>
        /// With a null xpath the root element is used; otherwise the first matching node is. An
        /// empty attributeName reads the node's text, because elements have a null Value and fall
        /// through to InnerText. A GET request or an empty body gives a document with no root, so
        /// the default is returned. Parse errors and conversion errors also return the default.
        /// </summary>
        protected T ValueOrDefaultFromPostBody<T>(string xpath, string attributeName, T @default, Func<string, T> convert)
        {
            try
            {
                XmlNode node = PostDocument.DocumentElement;
                if (xpath != null)
                {
                    XmlNodeList nodes = PostDocument.SelectNodes(xpath, NSManager);
                    if (nodes.Count == 0)
                    {
                        node = null;
                    }
                    else
                    {
                        node = nodes[0];
                    }
                }
                if (node == null)
                {
                    return @default;
                }
                if (string.IsNullOrEmpty(attributeName))
                {
                    return convert.Invoke(node.Value ?? node.InnerText);
                }
                if (node.Attributes[attributeName] == null)
                {
                    return @default;
                }
                return convert.Invoke(node.Attributes[attributeName].Value);
            }
            catch
            {
                return @default;
            }
        }

        /// <summary>
        /// Calls convert once per matching node, in document order. An exception at any point is
        /// swallowed, so nodes handled before the failure keep their effects and the remaining ones
        /// are skipped.
        /// </summary>
        protected void ValueOrDefaultFromPostBody(string xpath, Action<XmlNode> convert)
        {
            try
            {
                XmlNodeList nodes = PostDocument.SelectNodes(xpath, NSManager);
                if (nodes.Count == 0)
                {
                    return;
                }

                foreach (XmlNode node in nodes)
                {
                    convert.Invoke(node);
                }

                return;
            }
            catch
            {
                //Nothing to do here really..
            }
        }

	    protected HttpContext Context
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns null rather than an empty list when no names were supplied, so callers can tell
        /// "no names" apart from a list of names.
        /// </summary>
        public List<string> GetRequestedLayerNames()
        {
            IEnumerable<string> names;

            if (IsGetRequest)
            {
                names = GetLayerNamesFromGetRequest();
                if (names != null && names.Count() > 0)
                {
                    return names.ToList();
                }
                return null;
            }

            names = GetLayerNamesFromPostRequest();
            return names != null && names.Count() > 0 ? names.ToList() : null;
        }


	    /// <summary>
	    /// Explicit names go through ValidateLayerList with throwOnInvalid set, so one unknown name
	    /// fails the whole request. When no names are given, all layers of the current site are
	    /// listed instead and unresolvable ones are dropped silently.
	    /// </summary>
	    private List<Layer> GetRequestedLayers()
        {
            IEnumerable<string> layerNames = null;

            //WFS also uses GET method! but will send the TypeNames parameter - which is a Mandatory parameter.
            //In other words, for GET requests the layer names will always be in the currently selected Site (aka ServerSite).
            if (IsGetRequest)
            {
                layerNames = GetLayerNamesFromGetRequest();

            }
            else
            {
                layerNames = GetLayerNamesFromPostRequest();
            }

            //This is a GetCapabilities or Range request, respond with the complete list of WMS eligible layers in the CURRENT SITE ONLY
            if (layerNames == null)
            {
                ServerSite site = SFSSettings.Instance.GetCurrentServerSite(Context);

                SpatialItemType? spatialType = null;

                //Mesh - special handling
                if (GetType() == typeof(LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh.MeshRequestParameters))
                {
                    spatialType = SpatialItemType.Mesh;
                }

                else if (GetType() == typeof(LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS.WMSRequestParameters))
                {
                    spatialType = SpatialItemType.Raster;
                }

                else if (GetType() == typeof(LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS.WMTSRequestParameters))
                {
                    spatialType = SpatialItemType.Raster;
                }

                else if (GetType() == typeof(LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS.WFSRequestParameters))
                {
                    spatialType = SpatialItemType.Feature;
                }

                List<string> fetchedLayerNames = SFSSettings.Instance.Layers.GetLayerIdsBySiteOrPublishLevel(site, PublishLevelType.All, spatialType)
                                                    .Select(x => x.ToString()).ToList();

                List<Layer> layers = SFSSettings.Instance.Layers.Get(fetchedLayerNames).Values.ToList();

                // Catalog item ids become the names, so ResolveLayer looks them up by id.
                layerNames = layers.Select(x => x.CatalogItem.Id.ToString()).ToList();

                return ValidateLayerList(layerNames, false);

            }

            return ValidateLayerList(layerNames, true);
        }

        private IEnumerable<string> GetLayerNamesFromGetRequest()
        {
            return this.ValueOrDefaultFromQueryString<string[]>(LayerNameKey, null, (s) =>
            {
                // Example: a value of "roads,,rivers" gives [roads, rivers]; empty entries are
                // removed after URL-decoding.
                return HttpUtility.UrlDecode(s).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            });
        }

        private IEnumerable<string> GetLayerNamesFromPostRequest()
        {
            List<string> namesList = new List<string>();
            // Takes the LayerNameKey attribute of each XPathQuery match when it is present, and
            // the node's text otherwise.
            ValueOrDefaultFromPostBody(XPathQuery, (node) =>
                {
                    if (LayerNameKey != null && node.Attributes[LayerNameKey] != null)
                    {
                        namesList.Add(node.Attributes[LayerNameKey].Value);
                    }
                    else
                    {
                        //WFS may pass a layer name via <TypeName> node!
                        namesList.Add(node.InnerText);
                    }
                });

            // No matches, or a failure inside the post-body helper, gives null, which
            // GetRequestedLayers treats as "no names given".
            if (namesList.Count == 0)
            {
                return null;
            }

            return namesList;
        }

        public string PostBodyString
        {
            get
            {
                return _PostBodyString;
            }
            protected set
            {
                _PostBodyString = value;
            }
        }

        /// <summary>
        /// A new XmlDocument is built and parsed on every read; _postDocument only holds the latest
        /// one. For GET or HEAD, or an empty body, the document has no root element. Malformed XML
        /// is logged and rethrown to the caller.
        /// </summary>
        protected XmlDocument PostDocument
        {
            get
            {
                XmlDocument xmlDocument = new XmlDocument();

                try
                {
                    if (!string.IsNullOrEmpty(PostBodyString) && !IsGetRequest)
                    {
                        xmlDocument.LoadXml(PostBodyString);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to read request - check coordinate system", ex, Methods.GetSiteName(Context));

                    throw;
                }

                _postDocument = xmlDocument;
                return _postDocument;
            }
        }




        /// <summary>
        /// Created once, from the name table of the document parsed on first use, and reused after
        /// that.
        /// </summary>
        protected XmlNamespaceManager NSManager
        {
            get
            {
                if (_nsManager == null)
                {
                    _nsManager = XmlHelper.GetWFSNamespaceManager(PostDocument.NameTable);
                }
                return _nsManager;
            }
        }
        /// <summary>
        /// Keeps request order and keeps repeats, so a name given twice adds its layer twice. When
        /// throwOnInvalid is set, the first name that cannot be resolved is logged to the admin log
        /// and raised as LayerNotDefinedException.
        /// </summary>
        protected virtual List<Layer> ValidateLayerList(IEnumerable<string> requestedLayerNames, bool throwOnInvalid)
        {

            List<Layer> layerList = new List<Layer>();

            foreach (string requestedLayerName in requestedLayerNames)
            {

                Layer layer = ResolveLayer(requestedLayerName); //Allows for both Layer.Name and Layer.ID

                if (layer != null)
                {
                    layerList.Add(layer);
                }
                else if (throwOnInvalid)
                {

                    Logger.Admin(
                        String.Format(CultureInfo.CurrentCulture,
                                        Localization.L._("Streaming_LayerNotDefined"),
                                        requestedLayerName),
                        null);

                    throw new LayerNotDefinedException(requestedLayerName);
                }
            }

            return layerList;

        }

        /// <summary>
        /// Returns null when a layer is found but is disabled (unless preview=1 is in the query) or
        /// fails the subclass's IsLayerValid check. ValidateLayerList treats that the same as a
        /// name that does not exist.
        /// </summary>
        protected virtual Layer ResolveLayer(string layerName)
        {
            if (layerName == null)
                return null;

            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(Context);

            //If passed by WMS service request(s), layer name(s) may have the following format: {namespace prefix}:{layer name or id}
            //For example, the "TIN WMS" layer registered in MeshTest.slpk has a layer name by default of "4d_model:TIN WMS"
            //Replacing this via the Server would yield: "wmsserver/default/tin_wms_4_d_model_t_i_n_wms_p_lus_e_x_t_r_a_content_test_s_l_p_k?....."
            //Given this is cumbersome for many; we may need to do some string manipulation when looking for the layer name in the catalog
            string[] layerParts = layerName.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            string plainLayerName = layerName;
            Layer layer = null;

            if (layerParts.Length > 1)
                plainLayerName = layerParts[1];

            //Check if the layer name follows our "expectations" - in which the a layer ID has been encapsulate between a '.' (dot);
            //which will yes following catch the Extended and Geometry only layers (aka Mpt's)
            if (layer == null)
            {
                // The capture is the digit run after the SpecialDisplayChar, followed by optional
                // ".e"/".i" suffixes, an optional .mpt, .tbp or .xml, and trailing whitespace.
                // Example: a name ending in that character plus "42.e.mpt" is looked up as id 42.
                Match dotMatch = Regex.Match(plainLayerName, @".*[" + SpatialItem.SpecialDisplayChar + "]([0-9]+)(([.][ei])+([.](mpt|tbp|xml))?)?[\\s]*$", RegexOptions.IgnoreCase);

                if (dotMatch.Success == true)
                {
                    layer = SFSSettings.Instance.Layers[dotMatch.Groups[ 1].Value ];

                }
            }

            //The following are 'legacy' to check the original handling of WMS requests.

            //First check whether the name is an ID (there are some customers that rename/alias the layer names, so we can't depend on the Name alone)
            if (layer == null)
            {
                // The indexer is tried first with the plain name as an id, then the name is tried
                // as an alias in the current site.
                layer = SFSSettings.Instance.Layers[plainLayerName];

                //Before we give up, lets see if its a sitename based layer name..
                if (layer == null)
                    layer = SFSSettings.Instance.GetLayerByAlias(site, plainLayerName);

                //Lets see if this a Mesh Feature layer..
                if (layer == null && plainLayerName.StartsWith("meshfl_"))
                {
                    layer = meshLayerResolver.ResolveMeshFeatureLayer(plainLayerName);
                }

            }

            if (layer == null)
            {
                //In some WMS getMap requests it tries to ask for the exterior
                //recently we added boundary layes with the same name and id but ending with .e. That is done
                //to handle extruded layer styles.
                Match match = Regex.Match(plainLayerName, @"(.+?)([.][eiEI])+([.](mpt|tbp|xml))?[\s]*$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string layerNoExt = match.Groups[1].Value;
                    string layerNoExtPlusExt = match.Groups[1].Value + match.Groups[3].Value;
                    layer = SFSSettings.Instance.Layers[layerNoExt];

                    if (layer == null)
                        layer = SFSSettings.Instance.GetLayerByAlias(site, layerNoExt);

                    if (layer == null)
                        layer = SFSSettings.Instance.Layers[layerNoExtPlusExt];

                    if (layer == null)
                        layer = SFSSettings.Instance.GetLayerByAlias(site, layerNoExtPlusExt);
                }
            }

            if (layer != null)
            {
                // preview=1 lets a disabled layer through, but it still has to pass IsLayerValid.
                if ((layer.Enabled) || (Context.Request.Query["preview"] == "1"))
                {
                    if (IsLayerValid(layer))
                    {
                        return layer;
                    }
                }
            }
            return null;
        }
    }
}
