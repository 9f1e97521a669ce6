/*
 * Answers a WFS DescribeFeatureType request with an XML Schema that is built as one string and
 * written as text/xml. It parses the parameters, records the layers as authorized and demands
 * permission, then stops with a NoPermission error when no layer remains. The remaining layers are
 * grouped by namespace prefix. Several namespaces yield a wrapper schema that imports, per
 * namespace, a DescribeFeatureType URL back to this service. One namespace yields an inline schema
 * with a GML import and one element and complex type per layer, and the Cert app setting switches
 * the geometry element to its ref form.
 */
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using static LanriDor.Web.Internal.AuthProvider.ConnectSG;


namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    public class DescribeFeatureTypeRequestProcessor : WFSRequestProcessor
    {
        /// <summary>
        /// {0} is the namespace URI, used both as xmlns and as targetNamespace, and {1} is the
        /// prefix bound to it.
        /// </summary>
        private const string DESCRIBE_FEATURE_TYPE_START = @"<?xml version='1.0' encoding='utf-8' ?>
                <xsd:schema xmlns:gml='http://www.opengis.net/gml' xmlns:xsd='http://www.w3.org/2001/XMLSchema'  xmlns:{1}='{0}' elementFormDefault='qualified' targetNamespace='{0}' >";
        private const string DESCRIBE_FEATURE_TYPE_GML2_FORMAT = @"<xsd:import namespace='http://www.opengis.net/gml' schemaLocation='http://schemas.opengis.net/gml/2.1.2/feature.xsd' /> ";
        private const string DESCRIBE_FEATURE_TYPE_GML3_FORMAT = @"<xsd:import namespace='http://www.opengis.net/gml' schemaLocation='http://schemas.opengis.net/gml/3.1.1/base/gml.xsd' /> ";
        private const string DESCRIBE_FEATURE_TYPE_END = @"</xsd:schema>";
        /// <summary>
        /// Its [TYPE_NAME] and [NS] tokens are filled by string Replace rather than String.Format.
        /// [TYPE_NAME] appears twice, so layer Roads in prefix ns gives element Roads of type
        /// ns:Roads_Type.
        /// </summary>
        private const string DESCRIBE_FEATURE_TYPE_LAYER_START = @"<xsd:element name='[TYPE_NAME]' type='[NS]:[TYPE_NAME]_Type' substitutionGroup='gml:_Feature'/>
                    <xsd:complexType name='[TYPE_NAME]_Type'>
                        <xsd:complexContent>
                            <xsd:extension base='gml:AbstractFeatureType'>
                                <xsd:sequence>";
        private const string DESCRIBE_FEATURE_TYPE_LAYER_END = @"</xsd:sequence>
                            </xsd:extension>
                        </xsd:complexContent>
                    </xsd:complexType>";
        /// <summary>
        /// {0} is the attribute name and {1} the lowercased attribute type, such as string, placed
        /// in the xsd namespace; attributes are optional and nillable.
        /// </summary>
        private const string DESCRIBE_FEATURE_TYPE_ATTRIBUTE = @"<xsd:element name='{0}' type='xsd:{1}' nillable='true' minOccurs='0' maxOccurs='1' />";
        private const string DESCRIBE_FEATURE_TYPE_GEOMETRY_ATTRIBUTE_OGC_CERTIFIED = @"<xsd:element ref='gml:{0}' />";
        private const string DESCRIBE_FEATURE_TYPE_GEOMETRY_ATTRIBUTE = @"<xsd:element name='{0}' type='gml:{1}' nillable='false' minOccurs='1' maxOccurs='1' />";

        /// <summary>
        /// Maps a layer's geometry type to the GML property type of its geometry element;
        /// Collection and Unknown both use the generic geometry association. A layer type absent
        /// from the table makes the lookup throw KeyNotFoundException.
        /// </summary>
        private Dictionary<LanriDor.SFSDataAdapters.LayerType, String> _typesTranslations = new Dictionary<LanriDor.SFSDataAdapters.LayerType, String>()
        {
            { LanriDor.SFSDataAdapters.LayerType.Collection, "GeometryAssociationType" },
            { LanriDor.SFSDataAdapters.LayerType.Line, "LineStringPropertyType" },
            { LanriDor.SFSDataAdapters.LayerType.Multiline, "MultiLineStringPropertyType" },
            { LanriDor.SFSDataAdapters.LayerType.Point, "PointPropertyType" },
            { LanriDor.SFSDataAdapters.LayerType.Multipoint, "MultiPointPropertyType" },
            { LanriDor.SFSDataAdapters.LayerType.Polygon, "PolygonPropertyType" },
            { LanriDor.SFSDataAdapters.LayerType.Multipolygon, "MultiPolygonPropertyType" },
            { LanriDor.SFSDataAdapters.LayerType.Unknown, "GeometryAssociationType" },

        };

        /// <summary>
        /// Has the same keys as _typesTranslations but gives the GML global element names that
        /// certification mode references.
        /// </summary>
        private Dictionary<LanriDor.SFSDataAdapters.LayerType, String> _typesTranslationsOgcCertified = new Dictionary<LanriDor.SFSDataAdapters.LayerType, String>()
        {
            { LanriDor.SFSDataAdapters.LayerType.Collection, "geometryAssociation" },
            { LanriDor.SFSDataAdapters.LayerType.Line, "lineStringProperty" },
            { LanriDor.SFSDataAdapters.LayerType.Multiline, "multiLineStringProperty" },
            { LanriDor.SFSDataAdapters.LayerType.Point, "pointProperty" },
            { LanriDor.SFSDataAdapters.LayerType.Multipoint, "multiPointProperty" },
            { LanriDor.SFSDataAdapters.LayerType.Polygon, "polygonProperty" },
            { LanriDor.SFSDataAdapters.LayerType.Multipolygon, "multiPolygonProperty" },
            { LanriDor.SFSDataAdapters.LayerType.Unknown, "geometryAssociation" },

        };

        /// <summary>
        /// Read once when the type is initialized, so later changes to the setting are not seen. It
        /// is true only when Cert is exactly 1.
        /// </summary>
        private static Boolean CERTIFICATION_MODE = IxvaTo.Common.SGConfigurationManager.AppSettings["Cert"] == "1" ? true : false;

        public DescribeFeatureTypeRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString)
        {
        }

        public async override Task HandleRequest()
        {
            DescribeFeatureTypeRequestParameters operationParameters = new DescribeFeatureTypeRequestParameters(Context, PostBodyString);
            // The layers are recorded as authorized before the permission check runs on the same
            // list.
            AuthorizedLayers = operationParameters.Layers;
            DemandPermission(operationParameters.Layers);
            string retVal = String.Empty;

            Dictionary<String, List<String>> layersByNamespace = new Dictionary<String, List<string>>();
            String permanentToken = GetPermanentToken(Context);
            // An empty list means nothing requested was permitted. The message names the first
            // requested name, as in ": roads", or nothing when no name was given.
            if (operationParameters.Layers.Count == 0)
            {
                List<string> names = operationParameters.GetRequestedLayerNames();
                throw new StreamerException(string.Format(Localization.L._("LayerCheckQueryPermissions"), names.Count > 0 ? ": " + names[0] : ""), "NoPermission");
            }

            foreach (Layer layer in operationParameters.Layers)
            {
                ConcurrentUsersManager.SessionCheckin(Context, layer.CatalogItem);
                if (!layersByNamespace.ContainsKey(layer.Namespace))
                {
                    layersByNamespace[layer.Namespace] = new List<string>();
                }
                // Entries are prefix:name, with the name XML-escaped by XText, so layer a&b in
                // prefix ns becomes ns:a&amp;b.
                layersByNamespace[layer.Namespace].Add(layer.Namespace + ":" + new XText(layer.Name));
            }

            // For example, layers ns1:roads, ns1:rivers and ns2:parcels give two imports, the
            // first with typeName=ns1:roads,ns1:rivers. Namespaces maps each prefix to its URI,
            // and &amp; escapes the query separators inside the attribute.
            if (layersByNamespace.Count > 1)
            {
                var SFSsettings = SFSSettings.Instance;
                var accessUrl = SFSsettings.GetPublicSiteAccessUrl(Context.Items["site"]?.ToString(), permanentToken);
                retVal = @"<?xml version='1.0' encoding='utf-8' ?><xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema' elementFormDefault='qualified' attributeFormDefault='unqualified'>";
                foreach (String nm in layersByNamespace.Keys)
                {
                    retVal += String.Format("<xsd:import namespace='{0}' schemaLocation='{1}/streamer.ashx?service=wfs&amp;request=DescribeFeatureType&amp;version={3}&amp;typeName={2}'/>\r\n", SFSSettings.Instance.Namespaces[nm], accessUrl, String.Join(",", layersByNamespace[nm].ToArray()), this.Version);
                }
            }
            else
            {
                // With a single namespace, every layer shares the first layer's prefix, so its URI
                // serves the whole schema.
                retVal = String.Format(DESCRIBE_FEATURE_TYPE_START, SFSSettings.Instance.Namespaces[operationParameters.Layers[0].Namespace], operationParameters.Layers[0].Namespace);
                if (operationParameters.OutputFormat == DescribeFeatureTypeOutputFormat.Gml2)
                {
                    retVal += DESCRIBE_FEATURE_TYPE_GML2_FORMAT;
                }
                else
                {
                    retVal += DESCRIBE_FEATURE_TYPE_GML3_FORMAT;
                }
                foreach (var layer in operationParameters.Layers)
                {
                    String layerName = new XText(layer.Name).ToString();
                    retVal += DESCRIBE_FEATURE_TYPE_LAYER_START.Replace("[TYPE_NAME]", layerName).Replace("[NS]", layer.Namespace);
                    // Geometry is always a mandatory element
                    String geometryAttribute = String.Format(CultureInfo.InvariantCulture, DESCRIBE_FEATURE_TYPE_GEOMETRY_ATTRIBUTE, "Geom", _typesTranslations[layer.Type]);
                    if (CERTIFICATION_MODE)
                    {
                        geometryAttribute = String.Format(CultureInfo.InvariantCulture, DESCRIBE_FEATURE_TYPE_GEOMETRY_ATTRIBUTE_OGC_CERTIFIED, _typesTranslationsOgcCertified[layer.Type]);
                    }

                    // The match on id is exact and case-sensitive. A layer with an id attribute
                    // gets its geometry after the selected attributes, and any other layer gets it
                    // before them: id, name, Geom versus Geom, name, type.
                    Boolean idAttribute = layer.Attributes.Exists(delegate (LayerAttribute a) { return a.Name == "id"; });

                    if (!idAttribute)
                    {
                        retVal += geometryAttribute;
                    }
                    // Only selected attributes enter the schema, and each attribute's type enum is
                    // lowercased with the invariant culture to form the xsd type.
                    foreach (LayerAttribute attr in layer.Attributes.FindAll(delegate (LayerAttribute attr) { return attr.Selected; }))
                    {
                        retVal += String.Format(CultureInfo.InvariantCulture, DESCRIBE_FEATURE_TYPE_ATTRIBUTE, attr.Name, attr.Type.ToString().ToLower(CultureInfo.InvariantCulture));
                    }

                    if (idAttribute)
                    {
                        retVal += geometryAttribute;
                    }

                    retVal += DESCRIBE_FEATURE_TYPE_LAYER_END;
                }
            }
            // Both branches leave the schema element open, so it is closed once here.
            retVal += DESCRIBE_FEATURE_TYPE_END;

            Context.Response.ContentType = "text/xml";
            await Context.Response.WriteAsync(retVal);
        }

    }
}
