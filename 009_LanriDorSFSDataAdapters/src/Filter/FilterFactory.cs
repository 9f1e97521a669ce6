/*
 * Turns an OGC filter XML tree into an AbstractCriterion tree, parsing lazily on the first read of
 * WhereClauseBuilder or GetBoundingBox. Parse dispatches on each node's local name to helpers that
 * check operand counts, strip namespace prefixes from property names and pass the pieces to
 * Restrictions factories; And, Or and Not recurse back into Parse. Parsing also fills side state:
 * BBOX nodes overwrite _boundingBox, and PropertyUniqueValues sets DistinctPropertyName instead of
 * producing a criterion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Block = LanriDor.SFSDataAdapters;
using LayerBlock = LanriDor.SFSDataAdapters.LayerBlock;

namespace LanriDor.SFSDataAdapters.Filter
{
    public class FilterFactory
    {

        #region Static members

        /// <summary>
        /// Shared instance with neither XML nor box; it parses to the always-true criterion and has
        /// no bounding box.
        /// </summary>
        private static FilterFactory _empty = new FilterFactory();

        #region Nested types

        /// <summary>
        /// These let each Parse branch pass a Restrictions factory as a method group, so one helper
        /// serves every operator of the same shape.
        /// </summary>
        private delegate AbstractCriterion LogicalExpressionDelegate(AbstractCriterion left, AbstractCriterion right);

        private delegate AbstractCriterion UnaryExpressionDelegate(string propertyName);

        private delegate AbstractCriterion UnaryLogicalExpressionDelegate(AbstractCriterion expr);

        private delegate AbstractCriterion BinaryExpressionDelegate(string propertyName, string value);

        private delegate AbstractCriterion FreeExpressionDelegate(string value);

        #endregion

        #endregion

        #region Fields

        /// <summary>
        /// Set only after a parse completes, so if Parse throws the flag stays false and the next
        /// read parses again.
        /// </summary>
        private bool _xmlParsed;
        private XmlNode _xml;
        private LayerBlock _boundingBox;
        private AbstractCriterion _filter;

        #endregion

        #region Properties

        /// <summary>
        /// Parses on first read; once parsing succeeds the value is not null, because a missing or
        /// null result is replaced by the always-true criterion.
        /// </summary>
        public AbstractCriterion WhereClauseBuilder
        {
            get
            {
                EnsureParsed();
                return _filter;
            }
        }

        #endregion

        #region Constructors

        private FilterFactory()
        {
        }

        public FilterFactory(XmlNode xml)
        {
            _xml = xml;
        }

        /// <summary>
        /// With no XML, the where clause becomes the always-true criterion and GetBoundingBox
        /// returns this box.
        /// </summary>
        public FilterFactory(Block::LayerBlock boundingBox)
        {
            _boundingBox = boundingBox;
        }

        #endregion

        #region Methods

        private void EnsureParsed()
        {
            if (_xmlParsed) return;

            if (_xml != null)
                _filter = Parse(_xml.ChildNodes[0]);
            if (_filter == null)
                _filter = Restrictions.True();

            _xmlParsed = true;
        }

        private AbstractCriterion Parse(XmlNode node)
        {
            // Matching on LocalName ignores namespace prefixes; an unknown name raises
            // NotSupportedException that reports the qualified element name.
            switch (node.LocalName)
            {
                #region Logical expressions

                case "SQL":
                    return ParseFreeExpression(node, Restrictions.SQL);
                case "And":
                    return ParseLogicalExpression(node, Restrictions.And);
                case "Or":
                    return ParseLogicalExpression(node, Restrictions.Or);
                case "Not":
                    return ParseUnaryExpression(node, Restrictions.Not);

                #endregion

                #region Binary expressions

                case "PropertyIsBetween":
                    return ParseBetween(node);
                case "PropertyIsEqualTo":
                    return ParseBinaryExpression(node, Restrictions.Eq);
                case "PropertyIsGreaterThan":
                    return ParseBinaryExpression(node, Restrictions.Gt);
                case "PropertyIsGreaterThanOrEqualTo":
                    return ParseBinaryExpression(node, Restrictions.Ge);
                case "PropertyIsLessThan":
                    return ParseBinaryExpression(node, Restrictions.Lt);
                case "PropertyIsLessThanOrEqualTo":
                    return ParseBinaryExpression(node, Restrictions.Le);
                case "PropertyIsLike":
                    return ParseLike(node);
                case "PropertyIsNotEqualTo":
                    return ParseBinaryExpression(node, Restrictions.NotEq);

                #endregion

                #region Unary expressions

                case "PropertyIsNull":
                    return ParseUnaryExpression(node, Restrictions.Null);

                #endregion

                #region URN catalog properties

                case "PropertyUniqueValues":
                    return ParseUniqueValues(node);

                #endregion

                #region Spatial Filters

                case "BBOX":
                    return ParseBBOX(node);


                #endregion

                #region OGC Filters

                case "FeatureId":
                case "GmlObjectId":
                    return ParseFeatureId(node);

                #endregion

                default:
                    throw new NotSupportedException(String.Format("Node {0} in complex filter is not supported",
                                                                  node.Name));
            }
        }

        /// <summary>
        /// Parse FeatureId node
        /// </summary>
        /// <param name="node">Node to parse, should have LocalName "FeatureId" or "GmlObjectId"</param>
        /// <returns>Condition based on feature id</returns>
        private AbstractCriterion ParseFeatureId(XmlNode node)
        {
            var idAttrName = "fid";
            var attrNamespace = "";
            if (node.LocalName == "GmlObjectId")
            {
                idAttrName = "id";
                attrNamespace = "http://www.opengis.net/gml";
            }
            var idNodes = new List<AbstractCriterion>();

            // Walks every element under the same parent, this node included, so a run of id
            // elements under the filter becomes one criterion even though EnsureParsed passes in
            // only the first of them.
            foreach (XmlNode idNode in node.ParentNode.ChildNodes)
            {
                if (idNode.NodeType == XmlNodeType.Element)
                {
                    // Uses fid with no namespace for FeatureId, or id in the GML namespace for
                    // GmlObjectId, and reads that same attribute from every sibling.
                    idNodes.Add(Restrictions.Id(idNode.Attributes[idAttrName, attrNamespace].Value));
                }
            }

            if (idNodes.Count == 1)
                return idNodes[0];

            //Or-expression
            AbstractCriterion ret = idNodes[0];
            // Several ids are folded left into nested Or, so a, b, c become Or(Or(a, b), c).
            for (int i = 1; i < idNodes.Count; i++)
                ret = Restrictions.Or(ret, idNodes[i]);

            return ret;
        }

        /// <summary>
        /// Children may come in any order. The box replaces _boundingBox as a side effect, so
        /// GetBoundingBox reports the last BBOX parsed. Without an Envelope or Box child, the
        /// current _boundingBox is used, which may be the constructor's box or null.
        /// </summary>
        private AbstractCriterion ParseBBOX(XmlNode node)
        {
            var property = string.Empty;

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.LocalName == "Envelope")
                {
                    // The text of the first two children is joined with a space, so both corners
                    // form one four-number list.
                    _boundingBox = CreateBBoxFromCoordinatesList(childNode.ChildNodes[0].InnerText + " " + childNode.ChildNodes[1].InnerText);
                }

                if (childNode.LocalName == "Box")
                {
                    _boundingBox = CreateBBoxFromCoordinatesList(childNode.ChildNodes[0].InnerText);
                }

                if (childNode.LocalName == "PropertyName")
                {
                    property = childNode.InnerText;
                }
            }

            return Restrictions.BBox(property, _boundingBox);
        }

        private static LayerBlock CreateBBoxFromCoordinatesList(string coordinatesList)
        {
            // Splits on spaces and commas, drops empty entries and parses the first four numbers
            // invariantly. They reach LayerBlock in the order first, fourth, third, second: "10,20
            // 30,40" gives LayerBlock(10, 40, 30, 20).
            var parts = coordinatesList.Split(new[] {' ', ','}, StringSplitOptions.RemoveEmptyEntries);
            double lat1 = double.Parse(parts[0], CultureInfo.InvariantCulture);
            double lon1 = double.Parse(parts[1], CultureInfo.InvariantCulture);
            double lat2 = double.Parse(parts[2], CultureInfo.InvariantCulture);
            double lon2 = double.Parse(parts[3], CultureInfo.InvariantCulture);
            return new LayerBlock(lat1, lon2, lat2, lon1);
        }

        private AbstractCriterion ParseUniqueValues(XmlNode node)
        {
            // Allowed only directly under Filter, or under an And that sits directly under Filter.
            if ((node.ParentNode != null && node.ParentNode.LocalName == "And" && node.ParentNode.ParentNode != null && node.ParentNode.ParentNode.LocalName == "Filter") ||
                (node.ParentNode != null && node.ParentNode.LocalName == "Filter"))
            {
                DistinctPropertyName = TrimNamespace(GetNodeValue(node.ChildNodes[0], "PropertyName"));
            }
            else
            {
                throw new NotSupportedException(String.Format("Node {0} in complex filter supported only as child of Filter", node.Name));
            }

            // Adds no criterion; a null result at the top level becomes the always-true criterion
            // in EnsureParsed.
            return null;
        }

        private AbstractCriterion ParseIsNull(XmlNode node)
        {
            if (node.ChildNodes.Count != 1)
                throw new InvalidOperationException("Unary operation " + node.Name + " expects exactly 1 operand");

            return Restrictions.Null(TrimNamespace(GetNodeValue(node.ChildNodes[0], "PropertyName")));
        }

        public bool IsComplex
        {
            get
            {
                // Reads _filter without parsing, so it stays false until WhereClauseBuilder or
                // GetBoundingBox has run; after that it is true for anything except a plain true
                // or bounding-box criterion.
                return _filter != null && !(_filter is LanriDor.SFSDataAdapters.Filter.TrueExpression) && !(_filter is LanriDor.SFSDataAdapters.Filter.BBoxExpression);
            }
        }

        public bool IsDistinct
        {
            get
            {
                return !String.IsNullOrEmpty(DistinctPropertyName);
            }
        }

        public string DistinctPropertyName
        {
            get;
            private set;
        }

        private AbstractCriterion ParseLike(XmlNode node)
        {
            if (node.ChildNodes.Count != 2)
                throw new InvalidOperationException("Binary operation " + node.Name + " expects exactly 2 operand");

            var name = TrimNamespace(GetNodeValue(node.ChildNodes[0], "PropertyName"));
            var value = GetNodeValue(node.ChildNodes[1], "Literal");
            var wildCards = new Dictionary<string, string>();
            wildCards["wildCard"] = "%";
            wildCards["singleChar"] = "_";
            wildCards["escapeChar"] = @"\";
            // Maps the filter's wildcard, single-character and escape markers onto the LIKE
            // characters %, _ and \. An absent attribute falls back to the LIKE character itself,
            // so that replace changes nothing, and an empty attribute is skipped; wildCard="*"
            // turns "ab*" into "ab%".
            foreach (var key in wildCards.Keys)
            {
                var wildValue = wildCards[key];
                if (node.Attributes[key] != null)
                {
                    wildValue = node.Attributes[key].Value;
                }
                if (!String.IsNullOrEmpty(wildValue))
                {
                    value = value.Replace(wildValue, wildCards[key]);
                }
            }

            return Restrictions.Like(name, value);
        }

        private AbstractCriterion ParseBetween(XmlNode node)
        {
            if (node.ChildNodes.Count != 3)
                throw new InvalidOperationException("Operation " + node.Name + " expects exactly 3 operand");

            var name = TrimNamespace(GetNodeValue(node.ChildNodes[0], "PropertyName"));
            // The second and third children wrap the bounds, so each Literal is read from its
            // wrapper's first child.
            var valueLower = GetNodeValue(node.ChildNodes[1].ChildNodes[0], "Literal");
            var valueUpper = GetNodeValue(node.ChildNodes[2].ChildNodes[0], "Literal");
            return Restrictions.Between(name, valueLower, valueUpper);
        }

        private AbstractCriterion ParseBinaryExpression(XmlNode node, BinaryExpressionDelegate expr)
        {
            // ChildNodes counts every node, so an XML comment between the operands also changes
            // this count.
            if (node.ChildNodes.Count != 2)
                throw new InvalidOperationException("Binary operation " + node.Name + " expects exactly 2 operands");

            var name = TrimNamespace(GetNodeValue(node.ChildNodes[0], "PropertyName"));
            var value = GetNodeValue(node.ChildNodes[1], "Literal");

            return expr(name, value);
        }

        private AbstractCriterion ParseUnaryExpression(XmlNode node, UnaryExpressionDelegate expr)
        {
            if (node.ChildNodes.Count != 1)
                throw new InvalidOperationException("Unary operation " + node.Name + " expects exactly 1 operands");

            var propertyName = TrimNamespace(GetNodeValue(node.ChildNodes[0], "PropertyName"));
            return expr(propertyName);
        }

        private AbstractCriterion ParseUnaryExpression(XmlNode node, UnaryLogicalExpressionDelegate expr)
        {
            if (node.ChildNodes.Count != 1)
                throw new InvalidOperationException("Unary logical operation " + node.Name + " expects exactly 1 operands");

            // Recurses into Parse for the single child, so logical operators nest to any depth.
            var cirterion = Parse(node.ChildNodes[0]);
            return expr(cirterion);
        }

        private string GetNodeValue(XmlNode xmlNode, string nodeName)
        {
            // Compares LocalName, so ogc:PropertyName matches PropertyName; the error reports the
            // qualified Name.
            if (xmlNode.LocalName != nodeName)
                throw new InvalidOperationException("Expected " + nodeName + ", recieved " + xmlNode.Name);
            return xmlNode.InnerText;
        }

        private AbstractCriterion ParseLogicalExpression(XmlNode node, LogicalExpressionDelegate expr)
        {
            // An operator with no children becomes the always-true criterion.
            if (node.ChildNodes.Count == 0)
            {
                return Restrictions.True();
            }

            var criterions = new AbstractCriterion[node.ChildNodes.Count];
            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                criterions[i] = Parse(node.ChildNodes[i]);
            }

            // Folded left: And over A, B, C gives And(And(A, B), C), and a single child is
            // returned as is.
            AbstractCriterion combinedCriterion = criterions[0];
            for (int i = 1; i < criterions.Length; i++)
            {
                combinedCriterion = expr(combinedCriterion, criterions[i]);
            }
            return combinedCriterion;
        }

        private AbstractCriterion ParseFreeExpression(XmlNode node, FreeExpressionDelegate expr)
        {
            // The node's whole inner text goes to Restrictions.SQL unchanged.
            return expr(node.InnerText);
        }

        private static string TrimNamespace(string val)
        {
            // Drops everything up to the first colon: "app:name" becomes "name" and "a:b:c"
            // becomes "b:c"; a colon at index 0 is kept.
            var i = val.IndexOf(":");
            if (i > 0)
                return val.Substring(i + 1);
            return val;
        }

        public LayerBlock GetBoundingBox()
        {
            // Parsing runs first because BBOX nodes set the box while they are parsed.
            EnsureParsed();
            return _boundingBox;
        }

        public static FilterFactory Empty
        {
            get
            {
                return _empty;
            }
        }

        #endregion
    }
}
