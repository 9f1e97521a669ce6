/*
 * Rewrites the GML text in column 1 of the current reader row, using the static translation tables
 * for element names, and appends the result to the caller's string builder. Each element and end
 * element passes through StartElement and EndElement into a field-held XmlWriter, and each
 * coordinate text is rewritten as comma-separated pairs. SwitchXYRequired must be set before
 * AppendGeometry runs. Attributes and other node kinds are not copied.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Data.Common;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a datareader, for abstracting the logic used against the database.
    /// </summary>
    internal class SFSDataItemSQL: SFSDataItemDatabase
    {
        /// <summary>
        /// When true, the coordinate tokens of each text node are reversed before pairing.
        /// </summary>
        public bool SwitchXYRequired { get; set; }
        const string GML_NAMESPACE = "http://www.opengis.net/gml";

        /// <summary>
        /// Set anew by each AppendGeometry call; StartElement and EndElement only work while that
        /// call runs.
        /// </summary>
        private XmlWriter _xmlWriter;
        private XmlReader _xmlReader;

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataItemSQL"/> class.
        /// </summary>
        /// <param name="item">Databaseobject with item.</param>
        public SFSDataItemSQL(DbDataReader item)
            : base(item)
        {
        }

        /// <summary>
        /// Appends the geometry to string builder.
        /// </summary>
        /// <param name="sb">String builder.</param>
        public override void AppendGeometry(StringBuilder sb)
        {
            string xml = _item.GetString(1);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            // Fragment conformance allows bare elements with no declaration or single root, and
            // the StringWriter wraps sb, so the output lands directly in the caller's builder.
            _xmlWriter = XmlWriter.Create(new StringWriter(sb, CultureInfo.InvariantCulture), settings);
            _xmlReader = XmlReader.Create(new StringReader(xml));

            // True inside pointMembers, curveMembers or surfaceMembers. Those wrappers translate
            // to an empty name and are not written; instead each Point, LineString or Polygon
            // child gets its own pointMember, lineStringMember or polygonMember element.
            bool arrayElementFound = false;

            while (_xmlReader.Read())
            {
                switch(_xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        // The member element opens before the child, so <curveMembers><LineString>
                        // becomes <gml:lineStringMember><gml:LineString>.
                        if (arrayElementFound && _gmlArrayTranslations.ContainsKey(_xmlReader.LocalName)) StartElement(_gmlArrayTranslations[_xmlReader.LocalName]);

                        if (_gmlArrays.ContainsKey(_xmlReader.LocalName)) arrayElementFound = true;

                        if (_gmlTranslations.ContainsKey(_xmlReader.LocalName)) StartElement(_gmlTranslations[_xmlReader.LocalName]);
                        else StartElement(_xmlReader.LocalName);
                        break;

                    case XmlNodeType.EndElement:

                        // An array child gets two WriteEndElement calls, this one and the one
                        // below; the writer closes the innermost open element each time, so they
                        // close the child and then its wrapper.
                        if (arrayElementFound && _gmlArrayTranslations.ContainsKey(_xmlReader.LocalName))
                            EndElement();

                        if (_gmlArrays.ContainsKey(_xmlReader.LocalName)) arrayElementFound = false;

                        // Skips names that translate to an empty string, just as StartElement
                        // writes nothing for them, which keeps starts and ends balanced.
                        if (!_gmlTranslations.ContainsKey(_xmlReader.LocalName) ||
                            (_gmlTranslations.ContainsKey(_xmlReader.LocalName) && !string.IsNullOrEmpty(_gmlTranslations[_xmlReader.LocalName])))
                            EndElement();
                        break;

                    case XmlNodeType.Text:
                        // Tokens are written as x,y pairs separated by spaces, so "1 2 3 4"
                        // becomes "1,2 3,4 ". With SwitchXYRequired the whole list is reversed
                        // first, giving "4,3 2,1 ".
                        string[] strings = _xmlReader.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (SwitchXYRequired)
                            Array.Reverse(strings);
                        bool firstElement = true;
                        foreach (string s in strings)
                        {
                            _xmlWriter.WriteRaw(s);
                            if (firstElement) 
                                _xmlWriter.WriteRaw(",");
                            else
                                _xmlWriter.WriteRaw(" ");
                            firstElement = !firstElement;
                        }
                        break;
                }

            }

            // Closing flushes any buffered output into sb.
            _xmlWriter.Close();
        }

        private void EndElement()
        {
            _xmlWriter.WriteEndElement();
        }

        private void StartElement(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            _xmlWriter.WriteStartElement("gml", name, GML_NAMESPACE);
        }

        /// <summary>
        /// Gml translations.
        /// </summary>
        static Dictionary<string, string> _gmlTranslations = new Dictionary<string, string>
        {
            {"curveMember", "lineStringMember"},
            {"surfaceMember", "polygonMember"},
            {"pointMembers", string.Empty},
            {"curveMembers", string.Empty},
            {"surfaceMembers", string.Empty},
            {"MultiCurve", "MultiLineString"},
            {"MultiSurface", "MultiPolygon"},
            {"pos", "coordinates"},
            {"posList", "coordinates"},
            {"exterior", "outerBoundaryIs"},
            {"interior", "innerBoundaryIs"}
        };

        /// <summary>
        /// Gml arrays.
        /// </summary>
        static Dictionary<string, bool> _gmlArrays = new Dictionary<string, bool>
        {
            {"pointMembers", true},
            {"curveMembers", true},
            {"surfaceMembers", true}
        };

        /// <summary>
        /// Gml translations for array elements.
        /// </summary>
        static Dictionary<string, string> _gmlArrayTranslations = new Dictionary<string, string>
        {
            {"Point", "pointMember"},
            {"LineString", "lineStringMember"},
            {"Polygon", "polygonMember"}
        };
    }
}
