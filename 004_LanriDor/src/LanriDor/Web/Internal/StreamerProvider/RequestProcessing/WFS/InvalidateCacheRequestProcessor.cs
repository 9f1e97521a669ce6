/*
 * Handles cache invalidation requests that name layers and optional bounding boxes.
 * InvalidateCacheOperation parses one operation element, or is built directly, and can serialize
 * itself back to XML. InvalidateCacheRequestParameters collects operations from a POST body,
 * resolves each to a layer and exposes those layers for permission checks.
 * InvalidateCacheRequestProcessor then clears either a layer's whole cache or just the listed
 * blocks.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using LanriDor.Web.Internal.StreamerProvider;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

// ReSharper disable once CheckNamespace
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
	public class InvalidateCacheOperation
	{
		public string LayerName { get; set; }
		public Layer _Layer { get; set; }
		public List<LayerBlock> Blocks { get; set; }

		public InvalidateCacheOperation(XmlNode node)
		{
			// typeName is required; each child node of the element is parsed as one bounding box.
			if (node.Attributes["typeName"] == null)
				throw new InvalidOperationException(Localization.L._("InvalidateCache_MissingTypeName"));

			LayerName = node.Attributes["typeName"].Value;

			ExtractBlocks(node);
		}

		public InvalidateCacheOperation(string layerName, IEnumerable<LayerBlock> blocks)
		{
			LayerName = layerName;
			// The blocks are copied into a new list and a null sequence becomes empty, so Blocks
			// is never null from this constructor.
			Blocks = new List<LayerBlock>(blocks ?? new List<LayerBlock>());
		}

		private void ExtractBlocks(XmlNode node)
		{
			Blocks = new List<LayerBlock>();
			foreach (XmlNode boundingBoxNode in node.ChildNodes)
			{
				try
				{
					Blocks.Add(CreateBBoxFromCoordinatesList(boundingBoxNode.InnerText));
				}
				catch (Exception ex)
				{
					// Any parse failure, including a box with fewer than four numbers, is rethrown
					// with the whole operation's XML in the message.
					throw new InvalidOperationException(
						String.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("InvalidateCache_ParseBBoxFailed"), node.OuterXml), ex);
				}
			}
		}

        private static LayerBlock CreateBBoxFromCoordinatesList(string coordinatesList)
        {
            // Numbers may be separated by spaces, commas or both; for example, "1,2 3,4" gives
            // x1=1, y1=2, x2=3, y2=4, and the y values reach LayerBlock in swapped order.
            var bboxValues = coordinatesList.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var x1 = Double.Parse(bboxValues[0], CultureInfo.InvariantCulture);
            var y1 = Double.Parse(bboxValues[1], CultureInfo.InvariantCulture);
            var x2 = Double.Parse(bboxValues[2], CultureInfo.InvariantCulture);
            var y2 = Double.Parse(bboxValues[3], CultureInfo.InvariantCulture);

            var newBox = new LayerBlock(x1, y2, x2, y1);
            return newBox;
        }

		public string ToXml()
		{
			var document = new XmlDocument();
			document.AppendChild(document.CreateElement("InvalidateCacheOperation"));
			document.DocumentElement.Attributes.Append(document.CreateAttribute("typeName")).Value = LayerName;
			foreach (var b in Blocks)
			{
				var boundingBoxNode = document.DocumentElement.AppendChild(document.CreateElement("BoundingBox"));
				// Each block is written as "x1,y1 x2,y2" in invariant culture, the same layout
				// CreateBBoxFromCoordinatesList splits.
				boundingBoxNode.InnerText = $"{b.x1.ToString(CultureInfo.InvariantCulture)},{b.y1.ToString(CultureInfo.InvariantCulture)} {b.x2.ToString(CultureInfo.InvariantCulture)},{b.y2.ToString(CultureInfo.InvariantCulture)}";
			}
			return document.InnerXml;
		}
	}

	public class InvalidateCacheRequestParameters : WFSRequestParameters
	{
		public List<InvalidateCacheOperation> Operations { get; set; }
		 
		public bool Internal { get; set; }

		private readonly List<Layer> _layers = new List<Layer>();

		public override List<Layer> Layers => _layers;

		public InvalidateCacheRequestParameters(HttpContext context, string postBodyString)
			: base(context, postBodyString)
		{
			// Only POST is accepted. internal defaults to false when the InvalidateCache element
			// lacks it, and every operation is resolved before the constructor returns.
			if (IsGetRequest) throw new NotSupportedException(Localization.L._("InvalidateCache_GetRequestNotSupported"));
			Internal = ValueOrDefaultFromPostBody("InvalidateCache", "internal", false, (s) => Boolean.Parse(s));
			ExtractOperations();
			ValidateOperations();
		}

		public InvalidateCacheRequestParameters(HttpContext context, IEnumerable<InvalidateCacheOperation> operations, bool @internal, string postBodyString)
			: base(context, postBodyString)
		{
			Operations = new List<InvalidateCacheOperation>(operations);
			Internal = @internal;
			ValidateOperations();
		}

		public string ToXml()
		{
			var document = new XmlDocument();
			document.AppendChild(document.CreateElement("InvalidateCache"));
			document.DocumentElement.Attributes.Append(document.CreateAttribute("internal")).Value = Internal.ToString(CultureInfo.InvariantCulture);
			foreach (InvalidateCacheOperation operation in Operations)
			{
				var frag = document.CreateDocumentFragment();
				frag.InnerXml = operation.ToXml();
				document.DocumentElement.AppendChild(frag);
			}
			return document.InnerXml;
		}

		private void ExtractOperations()
		{
			Operations = new List<InvalidateCacheOperation>();
			// Each child of the document element becomes one operation.
			foreach (XmlNode operationNode in PostDocument.DocumentElement.ChildNodes)
			{
				Operations.Add(new InvalidateCacheOperation(operationNode));
			}
		}

		private void ValidateOperations()
		{
			
			foreach (var op in Operations)
			{
				ValidateOperation(op);
			}
		}

		private void ValidateOperation(InvalidateCacheOperation operation)
		{
			var layer = ResolveLayer(operation.LayerName);

			// An unresolved layer always throws; a resolved one throws only when it is disabled
			// and IsLayerValid accepts it, since && binds before ||.
			if (layer == null || !layer.Enabled && IsLayerValid(layer))
			{
				throw new LayerNotDefinedException(operation.LayerName);
			}

			operation._Layer = layer;
			// Resolved layers fill Layers, which HandleRequest passes to the permission check.
			_layers.Add(layer);
		}
	}

	public class InvalidateCacheRequestProcessor : WFSRequestProcessor
    {
		InvalidateCacheRequestParameters _requestParameters;

		/// <summary>
		/// Uses a null context and WFS 1.1.0; the parameters overload of HandleRequest reads no
		/// context.
		/// </summary>
		public InvalidateCacheRequestProcessor()
			: this(null, WFSRequestProcessor.Version_1_1_0, null)
		{
		}

		public InvalidateCacheRequestProcessor(HttpContext context, Version version, string postBodyString)
			: base(context, version, postBodyString)
		{
		}

		public override async Task HandleRequest()
		{
			_requestParameters = new InvalidateCacheRequestParameters(Context, PostBodyString);
			AuthorizedLayers = _requestParameters.Layers;
			DemandPermission(_requestParameters.Layers);
			await HandleRequest(_requestParameters);
		}

		public async Task HandleRequest(InvalidateCacheRequestParameters parameters)
		{
			foreach (InvalidateCacheOperation operation in parameters.Operations)
			{
				// External requests stamp the layer's partial-invalidation time; internal ones
				// leave it unchanged.
				if (!parameters.Internal) operation._Layer.CachePartialInvalidationTime = DateTime.UtcNow;

                // With no blocks the layer's whole cache is cleared; otherwise only the listed
                // blocks are invalidated.
                if (operation.Blocks == null || operation.Blocks.Count == 0)
                {
                    SFSSettings.Instance.ClearLayerCache(operation._Layer.CatalogItem, false);
                }
                else
                {
                    operation._Layer.InvalidateCache(operation.Blocks, null);
                }
			}
			// Internal is set to true on the passed parameters before they are serialized, so the
			// same object later counts as internal.
			if (!parameters.Internal)
			{
				parameters.Internal = true;
				var s = parameters.ToXml();
			}
			await Task.CompletedTask;
		}
	}
}
