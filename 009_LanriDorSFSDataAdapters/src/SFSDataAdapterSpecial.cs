/*
 * Serves layers from one GML file that is loaded into memory when the adapter is built. Each
 * wfs:Insert in the file is a layer whose ID is a prefixed element name, and most queries are
 * XPath over that name. GetData narrows the layer's elements with the filter's criterion and box,
 * then wraps each kept element in gml:featureMember. Update, Delete and Insert edit the in-memory
 * document and save it back to the same file after every change. Criterion XPath goes through
 * GetNodes, whose SFSXsltContext adds two string functions to XPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Filter;

namespace LanriDor.SFSDataAdapters
{
    [DataAdapter]
    [LocalizedName("OGC certification GML file")]
    public class SFSDataAdapterSpecial : SFSDataAdapterWFSBase, IWFSDataProviderTransactional
    {
        /// <summary>
        /// Maps the fixed prefixes used by the plain XPath queries here. GetNodes builds its own
        /// context with the same prefixes.
        /// </summary>
        private XmlNamespaceManager _nsManager;
        private string Filename;
        /// <summary>
        /// Holds the whole file, and every edit, including fid assignment in GetData, is saved back
        /// to Filename.
        /// </summary>
        private XmlDocument _doc = new XmlDocument();
        public SFSDataAdapterSpecial(string File)
        {
            Filename = File;
            _doc.Load(File);

            _nsManager = new XmlNamespaceManager(_doc.NameTable);
            _nsManager.AddNamespace("wfs", "http://www.opengis.net/wfs");
            _nsManager.AddNamespace("cdf", "http://www.opengis.net/cite/data");
            _nsManager.AddNamespace("gml", "http://www.opengis.net/gml");
            _nsManager.AddNamespace("ogc", "http://www.opengis.net/ogc");
            _nsManager.AddNamespace("cgf", "http://www.opengis.net/cite/geometry");
        }

        public override LayerBlock GetBoundingBox()
        {
            // The layer ID, such as a cdf-prefixed name, is put straight into the path, and the
            // first matching element's box is used.
            XmlNode node = _doc.SelectSingleNode("//" + _layerInfo.ID + "/gml:boundedBy/gml:Box/gml:coordinates", _nsManager);
            // Without a boundedBy box, a fixed 500000 to 510000 square is returned.
            if (node == null)
                return new LayerBlock(500000, 500000, 510000, 510000, false); ;
            // Splitting "1,2 3,4" on space and comma gives parts 1, 2, 3, 4, which are passed as
            // 1, 4, 3, 2 (x1, y2, x2, y1).
            string[] parts = node.InnerText.Split(new char[] { ' ', ',' });
            return new LayerBlock(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), false);
        }

        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            List<string> result = base.GetSupportedSRSList(defaultWKT);
            // The srsName of the layer's box is added after the reference systems the base class
            // lists.
            XmlNode node = _doc.SelectSingleNode("//" + _layerInfo.ID + "/gml:boundedBy/gml:Box", _nsManager);
            if (node != null)
            {
                result.Add(node.Attributes["srsName"].Value);
            }
            return result;
        }

        public override LayerType GetLayerType()
        {
            // The checks run in a fixed order and the first geometry property found decides. So a
            // layer holding both polygon and point features reports Polygon.
            if (_doc.SelectNodes("//" + _layerInfo.ID + "/gml:polygonProperty", _nsManager).Count > 0)
                return LayerType.Polygon;
            if (_doc.SelectNodes("//" + _layerInfo.ID + "/gml:multiPolygonProperty", _nsManager).Count > 0)
                return LayerType.Multipolygon;
            if (_doc.SelectNodes("//" + _layerInfo.ID + "/gml:pointProperty", _nsManager).Count > 0)
                return LayerType.Point;
            if (_doc.SelectNodes("//" + _layerInfo.ID + "/gml:multiPointProperty", _nsManager).Count > 0)
                return LayerType.Multipoint;
            if (_doc.SelectNodes("//" + _layerInfo.ID + "/gml:lineStringProperty", _nsManager).Count > 0)
                return LayerType.Line;
            if (_doc.SelectNodes("//" + _layerInfo.ID + "/gml:multiLineStringProperty", _nsManager).Count > 0)
                return LayerType.Multiline;
            // The cdf:Nulls layer has none of these properties and is reported as Point.
            if (_layerInfo.ID == "cdf:Nulls")
                return LayerType.Point;
            return LayerType.Unknown;
        }

        public override List<LayerAttribute> GetAttributes()
        {
            List<LayerAttribute> list = new List<LayerAttribute>();
            // return all props
            foreach (XmlNode child in _doc.SelectNodes("//" + _layerInfo.ID, _nsManager)[0].ChildNodes)
            {
                if (child.Prefix != "gml")
                    list.Add(new LayerAttribute() { Name = child.LocalName, Type = LayerAttributeType.String });
            }
            return list;
        }

        public override void OpenConnection()
        {
            
        }

        public override CacheData GetData(LayerBlock block, List<LayerAttribute> attributes, int? maxFeatureCount, Filter.FilterFactory filter)
        {
            // Starts with every element of the layer and is narrowed below only when a
            // where-clause builder is present.
            List<XmlNode> nodes = _doc.SelectNodes("//" + _layerInfo.ID, _nsManager).Cast<XmlNode>().ToList();
            
            // The box test below sits inside this block, so without a where-clause builder no
            // filtering of any kind happens.
            if (filter.WhereClauseBuilder != null)
            {
                string layerNameSpace = _layerInfo.ID.Split(':')[0];
                string layerName = _layerInfo.ID.Split(':')[1];
                string layerSubstr = filter.WhereClauseBuilder.GetXPath(layerNameSpace, layerName);

                // An empty XPath means no criterion, so all nodes stay. Otherwise the nodes are
                // replaced by GetNodes, which evaluates the criterion again as a predicate.
                if (layerSubstr != String.Empty)
                {
                    List<XmlNode> list = new List<XmlNode>();
                    XmlNodeList nodeList = GetNodes(filter.WhereClauseBuilder);
                    foreach (XmlNode node in nodeList)
                    {
                        list.Add(node);
                    }
                    nodes = list;
                }

                LayerBlock lookupBlock = filter.GetBoundingBox();
                if (lookupBlock != null)
                {
                    List<XmlNode> list = new List<XmlNode>();
                    foreach (XmlNode node in nodes)
                    {
                        // The relative path reads this node's own point; only points are tested
                        // against the box, and other features stay.
                        XmlNode coordNode = node.SelectSingleNode("gml:pointProperty/gml:Point/gml:coordinates", _nsManager);
                        if (coordNode == null)
                        {
                            list.Add(node);
                            continue;
                        }
                        // Coordinates are read as "lon,lat", so "10.5,20" gives lon 10.5 and lat
                        // 20. The point is tested as a zero-size box.
                        string[] nodename = coordNode.InnerText.Split(',');
                        double nodelon = Double.Parse(nodename[0], CultureInfo.InvariantCulture);
                        double nodelat = Double.Parse(nodename[1], CultureInfo.InvariantCulture);

                        if (lookupBlock.IsContain(new LayerBlock(nodelon, nodelat, nodelon, nodelat, false)))
                        {
                            list.Add(node);
                        }
                    }
                    nodes = list;
                }
            }
            // Both blocks start from the fixed square. featureInfo is reused for each node only to
            // work out that feature's own box.
            CacheData result = new CacheData(new LayerBlock(500000, 500000, 510000, 510000, false));
            CacheData featureInfo = new CacheData(new LayerBlock(500000, 500000, 510000, 510000, false));

            string xml = string.Empty;

            int index = 0;
            foreach (XmlNode node in nodes)
            {
                // A feature without an fid gets Name plus a counter that counts only the nodes
                // needing one, and the file is saved at once. For example, the second such node
                // gets Name.1.
                if (node.Attributes["fid"] == null)
                {
                    node.Attributes.Append(_doc.CreateAttribute("fid"));
                    node.Attributes["fid"].Value = _layerInfo.Name + "." + (index++).ToString();
                    _doc.Save(Filename);
                }


                featureInfo.Xml = @"<gml:featureMember>" + node.OuterXml + @"</gml:featureMember>";
                featureInfo.CalculateBoundingBoxSection();
                // A null block keeps every feature. Otherwise a feature is kept when the box of
                // its single parsed entry intersects the block.
                if (block == null || block.IsIntersect(featureInfo.FeatureInfoList[0].BoundingBox))
                    xml += @"<gml:featureMember>" + node.OuterXml + @"</gml:featureMember>";
            }

            result.Xml = xml;
            // The result's boxes are computed from the joined featureMember fragments.
            result.CalculateBoundingBoxSection();


            return result;
        }

        public override bool IsExistsData(LayerBlock block)
        {
            // True when at least one feature is returned for the block.
            return GetData(block, null).FeatureInfoList.Count > 0;
        }

        public override void CloseConnection()
        {
            
        }

        public override List<LayerInfo> GetLayersList()
        {
            List<LayerInfo> list = new List<LayerInfo>();

            foreach (XmlNode insert in _doc.SelectNodes("//wfs:Insert", _nsManager))
            {
                // A layer is named by the first child element's qualified name, unless the Insert
                // has a handle attribute.
                string name = insert.ChildNodes.Cast<XmlNode>().First(n => n.NodeType == XmlNodeType.Element).Name;
                XmlAttribute handle = insert.Attributes["handle"];
                if (handle != null)
                {
                    name = handle.Value;
                }

                // Name is the part after the colon, so the ID needs a colon or Split(':')[1]
                // throws.
                list.Add(new LayerInfo()
                {
                    ID = name,
                    Name = name.Split(':')[1],
                });
            }
            return list;
        }

        public override bool CanBeUsed(out string failReason)
        {
            failReason = null;
            // No condition is checked, so the adapter always reports itself usable.
            return true;
        }

        #region Transation Support

        public int Update(List<LayerAttribute> attributes, Dictionary<string, string> propertiesToUpdate, AbstractCriterion criterion)
        {
            string layerNameSpace = _layerInfo.ID.Split(':')[0];
            string layerName = _layerInfo.ID.Split(':')[1];
            // Every property is written into a child element named with the layer's prefix; a
            // missing child is created and appended.
            XmlNodeList nodes = GetNodes(criterion);
            foreach (XmlNode node in nodes)
            {
                foreach (string property in propertiesToUpdate.Keys)
                {
                    XmlNode target = node.SelectSingleNode(layerNameSpace + ":" + property, _nsManager);
                    if (target == null)
                        target = node.AppendChild(_doc.CreateElement(layerNameSpace, property, _nsManager.LookupNamespace(layerNameSpace)));
                    target.InnerText =
                    propertiesToUpdate[property];
                }
            }
            // The file is saved once after all edits. The count is of matched features, not of
            // changed properties.
            _doc.Save(Filename);
            return nodes.Count;
        }

        public int Delete(List<LayerAttribute> attributes, Filter.AbstractCriterion criterion)
        {
            // The matches are copied into a list first, so removing nodes doesn't affect the set
            // being looped over.
            List<XmlNode> nodes = GetNodes(criterion).Cast<XmlNode>().ToList();
            foreach (XmlNode node in nodes)
            {
                node.ParentNode.RemoveChild(node);
            }
            _doc.Save(Filename);
            return nodes.Count;
        }

        public string Insert(List<LayerAttribute> attributes, Dictionary<string, string> properties)
        {
            XmlDocument doc = new XmlDocument();
            // The feature is written as an insert of the layer's element: each property in the
            // layer's prefix, and the geometry under the geometry property the layer's features use.
            string layerNameSpace = _layerInfo.ID.Split(':')[0];
            // The first gml child of any layer element whose local name contains "Property" names
            // the geometry element. If there is none, gml:pointProperty is used.
            XmlNode geometryProperty = _doc.SelectSingleNode("//" + _layerInfo.ID + "/gml:*[contains(local-name(), 'Property')]", _nsManager);
            string geometryName = "gml:" + (geometryProperty?.LocalName ?? "pointProperty");
            // Values are put into the markup unescaped. A Geom value is parsed as GML, and any '<'
            // or '&' in other values is read as markup. For example, key "name" with value "x" and
            // prefix cdf becomes <cdf:name>x</cdf:name>.
            doc.LoadXml("<wfs:Transaction xmlns:wfs=\"http://www.opengis.net/wfs\" xmlns:gml=\"http://www.opengis.net/gml\" xmlns:" + layerNameSpace + "=\"" + _nsManager.LookupNamespace(layerNameSpace) + "\"><wfs:Insert><" + _layerInfo.ID + ">" +
                string.Concat(properties.Select(p => p.Key == "Geom" ? "<" + geometryName + ">" + p.Value + "</" + geometryName + ">" : "<" + layerNameSpace + ":" + p.Key + ">" + p.Value + "</" + layerNameSpace + ":" + p.Key + ">")) +
                "</" + _layerInfo.ID + "></wfs:Insert></wfs:Transaction>");
            string str = doc.DocumentElement.FirstChild.OuterXml;

            // Transaction, then Insert, then the layer element: only the layer element is imported
            // into the file's document.
            XmlNode newNode = _doc.ImportNode(doc.DocumentElement.FirstChild.FirstChild, true);
            // The new feature is appended as the last child of the root's last child.
            newNode = _doc.DocumentElement.LastChild.InsertBefore(newNode, null);

            // The count of cdf:Inserts elements at this point becomes both the fid suffix and the
            // returned ID.
            int count = _doc.SelectNodes("//cdf:Inserts", _nsManager).Count;
            newNode.Attributes.Append(_doc.CreateAttribute("fid"));
            newNode.Attributes["fid"].Value = _layerInfo.Name + "." + (count).ToString();

            _doc.Save(Filename);
            return count.ToString();
        }
        #endregion

        #region ITransactionSupported
        /// <summary>
        /// The transaction calls do nothing, because each edit is already saved to the file when it
        /// is made.
        /// </summary>
        public void BeginTransaction()
        {
        }

        public void CommitTransaction()
        {
        }

        public void RollbackTransaction()
        {
        }

        public IEnumerable<LayerBlock> AffectedBlocks
        {
            // A new empty list is returned on each read.
            get { return new List<LayerBlock>(); }
        }
        #endregion

        /// <summary>
        /// Builds "//ID[predicate]" from the criterion's XPath for the layer's prefix and name, and
        /// evaluates it with a context that also maps the sfs prefix for the extension functions.
        /// </summary>
        private XmlNodeList GetNodes(Filter.AbstractCriterion criterion)
        {
            string layerNameSpace = _layerInfo.ID.Split(':')[0];
            string layerName = _layerInfo.ID.Split(':')[1];
            string layerSubstr = criterion.GetXPath(layerNameSpace, layerName);
            string path = "//" + _layerInfo.ID + "[" + layerSubstr + "]";
            SFSXsltContext sxc = new SFSXsltContext();
            sxc.AddNamespace("sfs", "http://www.brinetro.com/sfs-schema");
            sxc.AddNamespace("wfs", "http://www.opengis.net/wfs");
            sxc.AddNamespace("cdf", "http://www.opengis.net/cite/data");
            sxc.AddNamespace("gml", "http://www.opengis.net/gml");
            sxc.AddNamespace("ogc", "http://www.opengis.net/ogc");
            sxc.AddNamespace("cgf", "http://www.opengis.net/cite/geometry");
            return _doc.SelectNodes(path, sxc);
        }

        #region SFSXsltContext
        /// <summary>
        /// Lets XPath predicates call sfs:string-compare and sfs:string-regexmatch. It declares no
        /// variables and treats whitespace as significant.
        /// </summary>
        public class SFSXsltContext : XsltContext
        {
            #region implemented abstract members of XsltContext
            public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
            {
                // Only functions under the sfs prefix's namespace resolve, and any other prefix or
                // name gives null.
                string uri = LookupNamespace(prefix);
                if (uri != "http://www.brinetro.com/sfs-schema")
                    return null; //no match

                switch (name)
                {
                    case "string-compare":
                        // Both functions take exactly two node-set arguments. string-compare
                        // returns a number and string-regexmatch returns a boolean.
                        return new SFSExtensionFunction(name, 2, 2, new XPathResultType[] { XPathResultType.Navigator, XPathResultType.Navigator }, XPathResultType.Number);
                    case "string-regexmatch":
                        return new SFSExtensionFunction(name, 2, 2, new XPathResultType[] { XPathResultType.Navigator, XPathResultType.Navigator }, XPathResultType.Boolean);
                }
                return null;
            }

            public override IXsltContextVariable ResolveVariable(string prefix, string name)
            {
                return null; //no variables
            } 
            #endregion

            #region implemented abstract members of XmlNamespaceManager
            public override int CompareDocument(string baseUri, string nextBaseUri)
            {
                // Every pair of document URIs compares as equal.
                return 0;
            }

            public override bool PreserveWhitespace(XPathNavigator node)
            {
                return true;
            }

            public override bool Whitespace
            {
                get
                {
                    return true;
                }
            }
            #endregion
        }
        #endregion

        #region SFSExtensionFunction
        /// <summary>
        /// Describes one of the two sfs functions to the XPath engine and runs it by name when
        /// invoked.
        /// </summary>
        public class SFSExtensionFunction : IXsltContextFunction
        {
            private XPathResultType[] argTypes;
            private XPathResultType returnType;
            private string name;
            private int minArgs;
            private int maxArgs;

            #region IXsltContextFunction Members

            public int Minargs
            {
                get { return minArgs; }
            }

            public int Maxargs
            {
                get { return maxArgs; }
            }

            public XPathResultType[] ArgTypes
            {
                get { return argTypes; }
            }

            public XPathResultType ReturnType
            {
                get { return returnType; }
            }
            #endregion

            public SFSExtensionFunction(string name, int minArgs, int maxArgs, XPathResultType[] argTypes, XPathResultType returnType)
            {
                this.name = name;
                this.minArgs = minArgs;
                this.maxArgs = maxArgs;
                this.argTypes = argTypes;
                this.returnType = returnType;
            }

            public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
            {
                switch (this.name)
                {
                    case "string-compare":
                        // The result is negative, zero or positive, as string.Compare orders the
                        // two values.
                        return string.Compare(ConvertToString(args[0]), ConvertToString(args[1]));
                    case "string-regexmatch":
                        // The first argument is the input and the second is the pattern. For
                        // example, "Apple" against "^A" gives true.
                        return Regex.IsMatch(ConvertToString(args[0]), ConvertToString(args[1]));
                    default:
                        return null;
                }
            }

            private static string ConvertToString(object argument)
            {
                // A node-set becomes the value of its first node, and any other value is converted
                // as an XPath string.
                XPathNodeIterator it = argument as XPathNodeIterator;
                if (it != null)
                    return IteratorToString(it);

                return ToXPathString(argument);
            }

            private static string IteratorToString(XPathNodeIterator it)
            {
                // An empty node-set gives an empty string.
                if (it.MoveNext())
                {
                    return it.Current.Value;
                }
                else
                    return string.Empty;
            }

            /// <summary>
            /// XPath string conversion
            /// </summary>
            private static string ToXPathString(object value)
            {
                string s = value as string;
                if (s != null)
                    return s;

                // Doubles use round-trip invariant formatting, so 0.1 gives "0.1", and booleans
                // become lowercase "true" or "false".
                if (value is double)
                    return ((double)value).ToString("R", System.Globalization.NumberFormatInfo.InvariantInfo);

                if (value is bool)
                    return (bool)value ? "true" : "false";

                return System.Convert.ToString(value, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }
        #endregion
    }
}
