/*
 * Parses the XML body of a WFS Transaction request into a list of typed operations and the set of
 * layers they touch. TransactionRequestParameters turns each Insert, Delete or Update child of the
 * root element into an operation object. It then validates each operation against the catalog
 * layer it names and stores the resolved Layer on the operation. Each operation exposes a layer
 * name without its namespace prefix and a case-insensitive map from attribute name to raw XML
 * value, with geometry kept under the key "Geom". Finally the layer list is narrowed by the base
 * class's authentication, and an ErrorType response header may be set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.AspNetCore.Http;
using LanriDor.SFSDataAdapters.Filter;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public enum TransactionOperationType { Update, Insert, Delete }

    /// <summary>
    /// Represents a single operation of the Transaction Request
    /// </summary>
    public abstract class TransactionOperation
    {
        /// <summary>
        /// Fixed by each subclass constructor; the processor dispatches on it and casts the
        /// operation to the matching subclass.
        /// </summary>
        public TransactionOperationType OperationType { get; private set; }
        public string LayerName { get; protected set; }
        /// <summary>
        /// Keys are attribute names and values are raw inner XML; a null value means the attribute
        /// is set to null.
        /// </summary>
        public Dictionary<string, string> Properties { get; protected set; }
        /// <summary>
        /// Filled in by TransactionRequestParameters.ValidateOperation; null until then.
        /// </summary>
        public Layer _Layer { get; set; }

        public TransactionOperation(TransactionOperationType operationType)
        {
            // Keys ignore case, so "NAME" and "name" are one property. With Add, a repeated key
            // throws an ArgumentException, while the indexer overwrites it.
            this.Properties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            this.OperationType = operationType;
        }
    }

    public class TransactionOperationDelete : TransactionOperation
    {
        public AbstractCriterion Condition { get; private set; }

        public TransactionOperationDelete(XmlNode node) : base(TransactionOperationType.Delete)
        {
            //This data is contained in the GML version of the transaction request
            XmlNamespaceManager namespaceManager = XmlHelper.GetWFSNamespaceManager(node.OwnerDocument.NameTable);
            // The typeName attribute must be present. A prefix is dropped by taking the second ':'
            // segment, so "sfs:Roads" becomes "Roads".
            this.LayerName = node.Attributes["typeName"].Value;
            if (this.LayerName.Contains(":")) this.LayerName = this.LayerName.Split(':')[1];
            // The WHERE condition for the delete is built from the ogc:Filter child element.
            this.Condition = new FilterFactory((XmlNode)node.SelectSingleNode("ogc:Filter", namespaceManager)).WhereClauseBuilder;
        }
    }

    public class TransactionOperationInsert : TransactionOperation
    {
        public List<TransactionOperationInsertFeature> Features { get; private set; }
        public string Handle { get; private set; }

        /// <summary>
        /// Every element child is one feature. All features must name the same layer, compared
        /// without regard to case, otherwise a NotSupportedException is thrown.
        /// </summary>
        public TransactionOperationInsert(XmlNode node) : base(TransactionOperationType.Insert)
        {
            //This data is contained in the GeoServer (non-GML) version of the transaction request

            Features = new List<TransactionOperationInsertFeature>();
            // An empty handle is used when the attribute is missing, so inserted ids without a
            // handle are grouped under "" in the response.
            this.Handle = string.Empty;

            if (node.Attributes["handle"] != null)
                this.Handle = node.Attributes["handle"].Value;

            //If the request is using featureCollection syntax, iterate through each feature in the collection
            foreach (XmlNode featureNode in node.ChildNodes)
            {
                if (featureNode.NodeType == XmlNodeType.Element)
                {
                    var tp = new TransactionOperationInsertFeature(featureNode);
                    if (this.LayerName == null)
                    {
                        this.LayerName = tp.LayerName;
                    }
                    else if (!string.Equals(this.LayerName, tp.LayerName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new NotSupportedException(Localization.L._("Transaction_InsertTransactionNotSupported"));
                    }
                    foreach (string propertyName in tp.Properties.Keys)
                    {
                        // The operation's property set is the union over all features, so
                        // validation checks every attribute any feature uses. Example: a feature
                        // with Name and a feature with Name and Height give {Name, Height}, each
                        // mapped to null.
                        this.Properties[propertyName] = null;
                    }
                    Features.Add(tp);
                }

            }
            if (this.LayerName.Contains(":")) this.LayerName = this.LayerName.Split(':')[1];
        }
    }

    public class TransactionOperationInsertFeature : TransactionOperation
    {
        private static List<string> _geometryNames = new List<string>()
        {
            "pointProperty",
            "lineStringProperty",
            "polygonProperty",
            "multiPointProperty",
            "multiLineStringProperty",
            "multiPolygonProperty"
        };

        /// <summary>
        /// The feature element's local name is the layer name, so &lt;sfs:Roads&gt; yields "Roads".
        /// </summary>
        public TransactionOperationInsertFeature(XmlNode node) : base(TransactionOperationType.Insert)
        {
            this.LayerName = node.LocalName;

            foreach (XmlNode propertyNode in node.ChildNodes)
            {
                if (propertyNode.NodeType == XmlNodeType.Element)
                {
                    // Inside the GML namespace only the six listed geometry properties are kept,
                    // all under "Geom"; any other GML element is ignored.
                    if (propertyNode.NamespaceURI == "http://www.opengis.net/gml")
                    {
                        if (_geometryNames.Contains(propertyNode.LocalName))
                        {
                            // A feature with two listed geometry properties makes this Add throw,
                            // because both map to "Geom".
                            this.Properties.Add("Geom", propertyNode.InnerXml);
                        }
                    }
                    else if (propertyNode.ChildNodes.Count == 0)
                    {
                        //If no child nodes are present, this is an empty element and should treat the value as null.
                        this.Properties.Add(propertyNode.LocalName, null);
                    }
                    else
                    {
                        // InnerXml keeps child markup and escaping, so values are passed on as raw
                        // XML text.
                        this.Properties.Add(propertyNode.LocalName, propertyNode.InnerXml);
                    }
                }
            }
        }
    }

    public class TransactionOperationUpdate : TransactionOperation
    {
        private static List<string> _geometryNames = new List<string>()
        {
            "pointProperty",
            "lineStringProperty",
            "polygonProperty",
            "multiPointProperty",
            "multiLineStringProperty",
            "multiPolygonProperty"
        };
        public AbstractCriterion Condition { get; private set; }

        /// <summary>
        /// Reads the layer, the filter and each wfs:Property into Properties; geometry property
        /// names are stored as "Geom".
        /// </summary>
        public TransactionOperationUpdate(XmlNode node) : base(TransactionOperationType.Update)
        {
            //This data is return in either the GML or the GeoServer version of the request.  
            //The difference is hidden by using an XPath expression to find the appropriate values.
            XmlNamespaceManager namespaceManager = XmlHelper.GetWFSNamespaceManager(node.OwnerDocument.NameTable);
            // typeName must be present; its prefix is removed at the end of the constructor.
            this.LayerName = node.Attributes["typeName"].Value;
            this.Condition = new FilterFactory((XmlNode)node.SelectSingleNode("ogc:Filter", namespaceManager)).WhereClauseBuilder;

            foreach (XmlNode propertyNode in node.SelectNodes("wfs:Property", namespaceManager))
            {
                string value = null;
                // The first child holds the property name, and the optional second child holds the
                // new value.
                string propertyName = propertyNode.ChildNodes[0].InnerText;
                if (propertyNode.ChildNodes.Count > 1)
                {
                    // A Property without a value child leaves value null, which sets the attribute
                    // to null.
                    value = propertyNode.ChildNodes[1].InnerXml;
                }
                if (propertyName.Contains(":")) propertyName = propertyName.Split(':')[1];

                if (_geometryNames.Contains(propertyName))
                    propertyName = "Geom";

                // The indexer is used, so a later Property with the same name, ignoring case,
                // replaces an earlier one.
                this.Properties[propertyName] = value;
            }

            if (this.LayerName.Contains(":")) this.LayerName = this.LayerName.Split(':')[1];
        }
    }

    /// <summary>
    /// Extracts the Request parameters from the Transaction Request
    /// </summary>
    public class TransactionRequestParameters : WFSRequestParameters
    {
        /// <summary>
        /// Collects each layer touched by a validated operation once; keys ignore case.
        /// </summary>
        private Dictionary<string, Layer> _layersDictionary = new Dictionary<string, Layer>(StringComparer.InvariantCultureIgnoreCase);
        private List<Layer> _layers = new List<Layer>();

        public List<TransactionOperation> Operations { get; private set; }
        public Guid LockId { get; set; }
        public string Handle { get; private set; }
        /// <summary>
        /// After construction this holds only the layers that passed AuthenticateRequest.
        /// </summary>
        public override List<Layer> Layers { get { return _layers; } }

        public TransactionRequestParameters(HttpContext context, string postBodyString)
            : base(context, postBodyString)
        {

            if (this.IsGetRequest)
            {
                // Transactions are accepted only as POST bodies.
                throw new NotSupportedException(Localization.L._("Transaction_GetRequestNotSupported"));
            }
            else
            {
                // Guid.Empty when no LockId element is present; the processor then acquires a lock
                // of its own.
                LockId = ValueOrDefaultFromPostBody<Guid>("wfs:Transaction/wfs:LockId", null, Guid.Empty, s => new Guid(s));
                this.Handle = ValueOrDefaultFromPostBody<string>("wfs:Transaction", "handle", string.Empty, s => s);
                Operations = new List<TransactionOperation>();
                foreach (XmlNode node in this.PostDocument.DocumentElement.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        // LockId is a sibling of the operations but is not an operation itself, so
                        // it is skipped.
                        if (node.LocalName == "LockId") continue;
                        this.Operations.Add(GetOperation(node));
                    }
                }
                // Validation runs only after every operation has been parsed, so a parse error in
                // any operation is reported before any layer lookup.
                foreach (var operation in this.Operations)
                {
                    ValidateOperation(operation);
                }

                // Distinct layers in the order the dictionary yields them.
                _layers = new List<Layer>(_layersDictionary.Values);

                // Every operation either adds a layer or throws, so totalCount is zero only when
                // the body held no operations.
                int totalCount = _layers.Count;
                _layers = AuthenticateRequest(Layers);
                int authCount = _layers.Count;

                // An ErrorType header that is already present is never overwritten.
                if (Context.Response.Headers["ErrorType"].Count == 0)
                {
                    if (authCount == 0 && totalCount > 0)
                    {
                        Context.Response.Headers.Add("ErrorType", LayerErrorType.NonExistenceOrNoPermissions.ToString());
                    }
                    else if (totalCount == 0)
                    {
                        Context.Response.Headers.Add("ErrorType", LayerErrorType.AllHidden.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Resolves the operation's layer, checks that every non-geometry property names a selected
        /// attribute of that layer and only then records the layer. Throws LayerNotDefinedException
        /// when ResolveLayer returns null or the layer is disabled and IsLayerValid returns true
        /// for it.
        /// </summary>
        private void ValidateOperation(TransactionOperation operation)
        {
            Layer layer = ResolveLayer(operation.LayerName);
            if (layer == null || (!layer.Enabled && IsLayerValid(layer)))
            {
                throw new LayerNotDefinedException(operation.LayerName);
            }
            operation._Layer = layer;
            //Validate attributes for the layer
            foreach (string propertyName in operation.Properties.Keys)
            {
                // "Geom" is not checked against the attribute list.
                if (!string.Equals(propertyName, "Geom", StringComparison.InvariantCultureIgnoreCase))
                {
                    var attribute = layer.Attributes.Find(a => a.Selected && string.Equals(a.Name, propertyName, StringComparison.InvariantCultureIgnoreCase));
                    if (attribute == null)
                    {
                        throw new StreamerException(String.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_AttributeNotDefined"), propertyName, operation.LayerName));
                    }
                }
            }
            // Reached only when every property matched, so unvalidated layers never enter the
            // layer list.
            _layersDictionary[layer.Name] = layer;
        }
        /// <summary>
        /// Dispatches on the local name, so any namespace prefix on the operation element is
        /// ignored.
        /// </summary>
        private TransactionOperation GetOperation(XmlNode node)
        {
            switch (node.LocalName)
            {
                case "Insert":
                    return new TransactionOperationInsert(node);
                case "Delete":
                    return new TransactionOperationDelete(node);
                case "Update":
                    return new TransactionOperationUpdate(node);
                default:
                    throw new NotSupportedException(String.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_OperationNotSupported"), node.LocalName));
            }
        }
    }
}
