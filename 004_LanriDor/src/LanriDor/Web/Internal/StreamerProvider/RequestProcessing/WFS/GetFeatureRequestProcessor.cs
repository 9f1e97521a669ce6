/*
 * Serves a WFS GetFeature request by running each parsed query against a layer's block cache or
 * its live data source, then writing the joined feature XML back. HandleRequest checks permissions
 * and walks the queries with a shared feature budget. For each query it calls BuildQueryResponse,
 * applies a per-site size cap and updates statistics. BuildQueryResponse prunes empty cache blocks
 * and chooses between cached blocks and BuildQueryResponseFromDatasource, which queries the
 * adapter and queues the result for caching. Both paths end in BuildQueryResponseFromDataBlocks,
 * which filters features by box, drops repeated ids and stops at the query's limit.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using LanriDor.Web.Internal.AuthProvider;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

// ReSharper disable once CheckNamespace
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class GetFeatureRequestProcessor : WFSRequestProcessor
    {
        /// <summary>
        /// Holds the feature XML for one query and how many features it contains; FeatureCount is
        /// Int32.MaxValue when an encrypted block is returned whole.
        /// </summary>
        private class QueryResponse
        {
            /// <summary>
            /// Returned for queries that yield no features; every such return hands back this one
            /// shared instance.
            /// </summary>
            public static QueryResponse Empty = new QueryResponse();

            public QueryResponse()
            {
                Data = new StringBuilder();
            }

            public QueryResponse(string data, int featureCount)
            {
                this.Data = new StringBuilder(data);
                this.FeatureCount = featureCount;
            }

            public StringBuilder Data { get; private set; }
            public int FeatureCount { get; set; }
        }

        public GetFeatureRequestProcessor(HttpContext context, Version version, string postBodyString)
			: base(context, version, postBodyString)
		{
		}

		public override async Task HandleRequest()
		{
			Stopwatch st = System.Diagnostics.Stopwatch.StartNew();
			var parameters = new GetFeatureRequestParameters(this.Context, this.PostBodyString);
			this.AuthorizedLayers = parameters.Layers;
			this.DemandPermission(parameters.Layers);
			string hashedToken = ConnectSG.GetPermanentToken(this.Context);
			// Responses are marked cacheable for 168 hours, which is max-age=604800 seconds, with
			// an RFC 1123 Expires stamp.
			Context.Response.Headers.Add("Cache-Control", "max-age=" + TimeSpan.FromHours(168).TotalSeconds);
			Context.Response.Headers.Add("Expires", DateTime.UtcNow.AddHours(168).ToString("R"));

			StringBuilder response = new StringBuilder();
			// maxFeatureCount is the budget left across all queries; for example, a limit of 100
			// with a first query returning 60 leaves 40 for the next.
			var maxFeatureCount = parameters.MaxFeatureCount;
			bool encrypted = false;
            string mes = null;
            // With no authorized layers the request fails with the NoPermission code, and the
            // message names the first requested layer if there is one.
            if (parameters.Layers.Count == 0)
            {
                var LayerNames = parameters.GetRequestedLayerNames();
                throw new StreamerException(
                    String.Format(Localization.L._("LayerCheckQueryPermissions"),
                        (LayerNames.Count > 0) ? ": " + LayerNames[0] : ""),
                    "NoPermission");
            }

            foreach (var query in parameters.Queries)
			{
                ConcurrentUsersManager.SessionCheckin(Context, (query.Layer.ParentLayer ?? query.Layer).CatalogItem);
				// An unlimited request (int.MaxValue) keeps every query unlimited; otherwise each
				// query may return at most what remains of the budget.
				query.MaxFeatures = parameters.MaxFeatureCount == int.MaxValue ? int.MaxValue : maxFeatureCount;
				int responseLength = response.Length;
				if (query.Layer.CacheIsEncrypted)
				{
					encrypted = true;
				}
				// Complex filters are only served through the dynamic data source path in
				// BuildQueryResponse, so they are rejected on static layers.
				if (query.Filter.IsComplex && !query.Layer.DataSource.Dynamic)
				{
					throw new Exception(Localization.L._("StreamingWFS_ComplexQueryNotSupported"));
				}
				QueryResponse queryResponse = BuildQueryResponse(query);
				ServerSite site = SFSSettings.Instance.GetCurrentServerSite(Context);
				double maxResponseLimit = SFSSettings.Instance.SettingsBySites[site.Name].MaxResponseSize;
				// The site limit is in megabytes and 0 means 20; the response's character count is
				// compared with limit*1024*1024, so 20 gives 20,971,520.
				if (maxResponseLimit == 0)
				{
					maxResponseLimit = 20;
				}
				if (queryResponse.Data.Length > ((1024 * 1024) * maxResponseLimit))
				{
                    if(query.RequiredBlocks.Count > 0) // RequredBlocks is empty for queries not based on blocks - which generate small queries
                    { 
                        // The layer name is HTML-encoded for the logged message but not for the
                        // thrown one.
                        mes = String.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("StreamingWFS_ResponseIsBiggerThenXMBTitle"), HttpUtility.HtmlEncode(query.Layer.Name),
                                                     Methods.CalcFileSizeSuffix((long)queryResponse.Data.Length, false), Methods.CalcFileSizeSuffix((long)(maxResponseLimit * 1024*1024), false));
                        
                        Logger.Error(mes, null, Methods.GetSiteName(this.Context));
                        
                        throw new StreamerException(String.Format(System.Globalization.CultureInfo.CurrentCulture,Localization.L._("StreamingWFS_ResponseIsBiggerThenXMBTitle"), query.Layer.Name,
                                                        Methods.CalcFileSizeSuffix((long)queryResponse.Data.Length, false), Methods.CalcFileSizeSuffix((long)(maxResponseLimit * 1024 * 1024), false)),
                            "ResponseTooLarge");
                    }
                }
                UpdateStatistics(query.Layer.ParentLayer ?? query.Layer, queryResponse.Data.Length);
				response.Append(queryResponse.Data);
				// An encrypted block reports Int32.MaxValue features, which drives a limited
				// budget to zero or below and ends the loop after that query.
				maxFeatureCount -= queryResponse.FeatureCount;
				if (parameters.MaxFeatureCount != int.MaxValue && maxFeatureCount <= 0)
				{
					break;
				}
			}
			st.Stop();
			Context.Response.ContentType = "text/xml";
            string header = null;
            string footer = null;
            // The describe URL and namespace in the header come from the first query's layer only.
            string describeUrl = String.Format("{0}/streamer.ashx?service=wfs&amp;request=describefeaturetype&amp;typename={1}", SFSSettings.Instance.GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), hashedToken), HttpUtility.HtmlDecode(parameters.Queries[0].Layer.Name));
            header = String.Format(WFSTranslator.WFSXmlHeaderCert, SFSSettings.Instance.Namespaces[parameters.Queries[0].Layer.Namespace], describeUrl);
            footer = WFSTranslator.WFSXmlFooter;

            // Small previews are unscrambled in place and keep the normal WFS header; larger
            // requests send the scrambled payload inside a CDATA envelope instead.
            if (encrypted)
			{
                if (parameters.MaxFeatureCount <= 6) // Encrypted Preview of Catalog Browser
				{
                    response = new StringBuilder(Encryption.Unscramble(response.ToString()));
				}
				else
				{
                    header = @"<?xml version=""1.0"" encoding=""UTF-8""?><sfs:Encrypt xmlns:sfs=""http://www.brinetro.com/SFS"" key=""1""><sfs:BlockData><![CDATA[";
					footer = @"]]></sfs:BlockData></sfs:Encrypt>";
				}
			}
			await Context.Response.WriteAsync($"{header}{response}{footer}");
		}

		private QueryResponse BuildQueryResponse(GetFeatureQuery query)
		{
			// A query box that misses the layer's extent returns nothing without touching the
			// cache or the data source.
			if (!query.BoundingBox.IsIntersect(query.Layer.BoundingBox))
			{
				return QueryResponse.Empty;
			}
			if (query.Layer.CacheTreeEnabled && !query.Layer.NoLayerCache)
			{
				// Blocks the cache tree marks empty are dropped, and if that leaves none the
				// result is empty; a list that was already empty falls through.
				int removed = query.RequiredBlocks.RemoveAll(block => query.Layer.CacheTree.IsEmpty(block));
				if (query.RequiredBlocks.Count == 0 && removed > 0)
				{
					return QueryResponse.Empty;
				}
			}

			var cacheManager = new CacheManager(query.Layer);
			if (query.IsBBoxOnly)
			{
				// Bounding-box queries read only their required blocks. A null or empty cache
				// result goes to the data source on dynamic layers. On static layers null gives an
				// empty result, while an empty list builds an empty response.
				var data = cacheManager.GetData(query.RequiredBlocks, query.Layer.DataSource.Dynamic);
				if (data == null || data.Count == 0)
				{
					//If we didn't find any cached data then we need to go to the Oracle database.
					if (query.Layer.DataSource.Dynamic)
					{
						return BuildQueryResponseFromDatasource(query);
					}
					if (data == null)
					{
						return QueryResponse.Empty;
					}
				}
				return BuildQueryResponseFromDataBlocks(query, data);
			}
			else
			{
				var response = new QueryResponse();
				if (!query.Filter.IsComplex)
				{
					// The whole cached layer is scanned only for simple filters, and on dynamic
					// layers only when fewer than 50 features are wanted. Otherwise the response
					// stays empty and the check below sends dynamic layers to the data source.
					if (query.MaxFeatures < 50 || !query.Layer.DataSource.Dynamic)
					{
						response = BuildQueryResponseFromDataBlocks(query, cacheManager.All());
					}
				}

				// We already gather query.MaxFeatures but can't query all the features in the layer due to 
				// memory/timeout issues so we try to gather more features from the featureproviders (Oracle/PostGIS).
				if (response.FeatureCount < query.MaxFeatures && query.Layer.DataSource.Dynamic)
				{
					return BuildQueryResponseFromDatasource(query);
				}
				return response;
			}

		}

		private QueryResponse BuildQueryResponseFromDatasource(GetFeatureQuery query)
		{
			CacheData data = null;
			IWFSDataProvider adapter = null;

			// Adapters are kept per layer in DataAdapterManager; a new one is opened and
			// registered only when none is stored.
			adapter = DataAdapterManager.GetWFSAdapter(query.Layer);
			if (adapter == null)
			{
				adapter = query.Layer.DataSource.GetAdapterInstance<IWFSDataProvider>();
				adapter.OpenConnection(query.Layer.ID, query.Layer.Name, query.Layer.FullPath, false);
				DataAdapterManager.AddWFSAdapter(query.Layer, adapter);
			}

			QueryResponse response;

			LayerBlock queryBb = query.BoundingBox;
			// With caching on, a box query fetches the union of its required blocks rather than
			// the exact box, so the result can be stored per block below.
			if (!query.Layer.NoLayerCache && query.IsBBoxOnly)
			{
				queryBb = LayerBlock.Combine(query.RequiredBlocks);
			}

			// Only selected attributes are requested; a distinct filter narrows them to the one
			// attribute whose name matches case-insensitively.
			var atts = query.Layer.Attributes.FindAll(a => a.Selected);
			if (query.Filter.IsDistinct)
			{
				atts = atts.FindAll(a => string.Compare(a.Name, query.Filter.DistinctPropertyName, true) == 0);
			}

			// Actually issue the query.
			data = adapter.GetData(queryBb, atts, query.MaxFeatures, query.Filter);

			// Scrambling happens before the response is built and before the cache save is queued,
			// so both use scrambled data.
			if (query.Layer.CacheIsEncrypted)
			{
				Encryption.Scramble(data);
			}

			response = BuildQueryResponseFromDataBlocks(query, new List<CacheData> { data });

			if (!query.Layer.NoLayerCache && query.IsBBoxOnly)
			{
				// A single block is saved as-is; with several blocks the queued action splits the
				// data across them before saving.
				if (query.RequiredBlocks.Count == 1)
				{
					// We just need to update the cache for this data block since this was a very simple request.
					ActionsQueue.ActionsQueueManager.Instance.Enqueue(new ActionsQueue.SaveCacheDataAction(CacheRepository.CacheRepositoryFactory.GetCacheRepository(query.Layer), data));
				}
				else if (query.RequiredBlocks.Count > 1)
				{
					ActionsQueue.ActionsQueueManager.Instance.Enqueue(new ActionsQueue.SplitAndSaveCacheDataAction(CacheRepository.CacheRepositoryFactory.GetCacheRepository(query.Layer), query.RequiredBlocks, data));
				}
			}

			return response;
		}

		private QueryResponse BuildQueryResponseFromDataBlocks(GetFeatureQuery query, List<CacheData> dataBlocks)
		{
			// A single block that lies inside the query box, or has no box, is returned whole
			// without per-feature filtering. The cast below selects the IEnumerable overload, not
			// this one.
			if (dataBlocks.Count == 1 && (query.BoundingBox.IsContain(dataBlocks[0].BoundingBox) || (dataBlocks[0].BoundingBox == null)))
			{
				return new QueryResponse(dataBlocks[0].Xml, dataBlocks[0].FeatureInfoList.Count);
			}
			return BuildQueryResponseFromDataBlocks(query, (IEnumerable<CacheData>)dataBlocks);
		}

		private QueryResponse BuildQueryResponseFromDataBlocks(GetFeatureQuery query, IEnumerable<CacheData> dataBlocks)
		{
			// added records the feature ids already written, so features repeated across
			// neighbouring blocks appear once.
			Dictionary<string, bool> added = new Dictionary<string, bool>();
			var response = new QueryResponse();
			foreach (CacheData blockCacheData in dataBlocks)
			{
				if (query.Layer.CacheIsEncrypted)
				{
					// Encrypted layers skip per-feature offsets. Blocks that are empty or hold
					// only the header and footer are skipped, and the first other block is
					// returned whole.
					if (blockCacheData.Xml.Length == 0 ||
						blockCacheData.Xml.Length == WFSTranslator.WFSXmlHeader.Length + WFSTranslator.WFSXmlFooter.Length ||
						blockCacheData.Xml.Length == WFSTranslator.WFSXmlHeaderPre45.Length + WFSTranslator.WFSXmlFooter.Length)
					{
						continue;
					}
					else
					{
						return new QueryResponse(blockCacheData.Xml, Int32.MaxValue);
					}
				}
				else
				{
					foreach (FeatureInfo feature in blockCacheData.FeatureInfoList)
					{
						// Features without an id are never treated as duplicates, but all of them
						// share the empty-string key, so together they count once toward
						// MaxFeatures.
						if (string.IsNullOrEmpty(feature.FeatureId) || !added.ContainsKey(feature.FeatureId))
						{
							// Features without a bounding box are kept; all others must intersect
							// the query box.
							if (feature.BoundingBox == null || query.BoundingBox.IsIntersect(feature.BoundingBox))
							{
								added[feature.FeatureId ?? string.Empty] = true;
								response.Data.Append(blockCacheData.Xml.Substring(feature.Offset, feature.Length));
								response.FeatureCount++;
								// Stops once the count of distinct keys reaches MaxFeatures; for
								// example, 10 keeps the first 10 distinct features in block order.
								if (added.Keys.Count >= query.MaxFeatures)
								{
									return response;
								}
							}
						}
					}
				}
			}
			return response;
		}
	}
}
