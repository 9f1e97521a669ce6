using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Xml;
using LanriDor.SFSDataAdapters.Dialects;
using System.Globalization;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Represents a feature data from a single underlying source (represents a row of data in tabular data).
    /// </summary>
    public abstract class  SFSDataItem
    {
        protected SFSDataItem() { }

        /// <summary>
        /// Retrieves identifier of the feature.
        /// </summary>
        /// <returns>Unique identifier</returns>
        public abstract String GetId();

        /// <summary>
        /// Serializes geometry of the feature to a given string builder. Usually outputs valid GML.
        /// </summary>
        /// <param name="sb">StringBuilder to output to.</param>
        public abstract void AppendGeometry(StringBuilder sb);

        /// <summary>
        /// Serializes attributes of the feature to a given string builder using named elements.
        /// </summary>
        /// <param name="sb">StringBuilder to output to.</param>
        /// <remarks>
        /// Named elements have element names matching the attribute names. E.g. <element name="someAttribute">someValue</element>.
        /// </remarks>
        public abstract void AppendAttributes(StringBuilder sb);

        /// <summary>
        /// Gets the bounding box of the feature geometry.
        /// </summary>
        /// <returns>Bounding box in lat/lon</returns>
        public abstract LayerBlock GetBoundingBox();

        /// <summary>
        /// Gets whether this item has geometry or not.
        /// </summary>
        /// <remarks>
        /// To save resources, properties and geometry are not parsed in advance but lazily when they are needed. However, if the feature has no geometry, it's not serialized even if parsed, saving resources. 
        /// </remarks>
        public abstract bool HasGeometry { get;}

        public abstract bool HasPropertyNamedId { get; }
    }


    /// <summary>
    /// Reads the row by column position: 0 is the id, 1 the geometry (GML text or WKB bytes), 2 a
    /// GML bounding box, and 3 onward the attributes.
    /// </summary>
    class SFSDataItemDatabase : SFSDataItem
    {
        #region Fields and constructor

        /// <summary>
        /// Database item
        /// </summary>
        protected DbDataReader _item;

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataItemDatabase" /> class.
        /// </summary>
        /// <param name="item"></param>
        public SFSDataItemDatabase(DbDataReader item)
        {
            _item = item;
        }

        #endregion

        #region SFSDataItemDatabase Members
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <returns></returns>
        public override string GetId() { 
            return _item.GetValue(0).ToString();
        }

        public override bool HasGeometry {
            get {
                // For SQLite a value in column 1 counts only when it is not text; for other
                // sources it must be a non-empty string.
                return !_item.IsDBNull(1) && 
                    ((GetType() == typeof(SFSDataItemSQLite) && _item.GetFieldType(1) != typeof(string)) || (GetType() != typeof(SFSDataItemSQLite) && !string.IsNullOrEmpty(_item.GetString(1))))
                    ;
            }
        }

        /// <summary>
        /// Appends the geometry.
        /// </summary>
        /// <param name="sb">The sb.</param>
        public override void AppendGeometry(StringBuilder sb)
        {
            if (_item.GetFieldType(1) == typeof(string)) {
                sb.Append(_item.GetValue(1));
            } else {
                using (var geom = OSGeo.OGR.Geometry.CreateFromWkb((byte[])_item.GetValue(1))) {
                    // The measure (M) values are removed before export.
                    geom.SetMeasured(0);
                    sb.Append(geom.ExportToGML());
                }
            }
        }

        /// <summary>
        /// Appends the attributes.
        /// </summary>
        /// <param name="sb">The sb.</param>
        public override void AppendAttributes(StringBuilder sb)
        {
            for (int i = 3; i < _item.FieldCount; i++) {
                string attributeValue = string.Empty;
                if (!_item.IsDBNull(i)) {
                    object value = _item.GetValue(i);
                    // HACK: Turn String and DateTime object to string with invariant culture.

                    if (value is DateTime) {
                        var date = (DateTime)value;
                        // Dates are written as date only, so the time of day is dropped.
                        attributeValue = date.ToString("yyyy-MM-dd");
                    }
                    else {
                        var valueType = value.GetType();
                        // Caches the ToString(IFormatProvider) lookup per type; the static
                        // dictionary is accessed under a lock.
                        System.Reflection.MethodInfo toStringMethod;
                        lock (_typeToMethod) {
                            if (!_typeToMethod.TryGetValue(valueType, out toStringMethod)) {
                                toStringMethod = valueType.GetMethod("ToString", new Type[] { typeof(IFormatProvider) });
                                _typeToMethod[valueType] = toStringMethod;
                            }
                        }
                        if (toStringMethod != null) {
                          
                            if (valueType.AssemblyQualifiedName == typeof(String).AssemblyQualifiedName) {
                                // Strings are re-decoded from the default encoding to UTF-8,
                                // keeping the original when the round trip does not reproduce it.
                                attributeValue = GetStringEncodedAs(value.ToString(), Encoding.Default, Encoding.UTF8, true);
                            }
                            else {
                                attributeValue = (string)toStringMethod.Invoke(value, new object[] { CultureInfo.InvariantCulture });
                            }
                        }
                        else {
                            attributeValue = GetStringEncodedAs(value.ToString(), Encoding.Default, Encoding.UTF8, true);
                        }
                    }
                }

                string attributeName = System.Xml.XmlConvert.EncodeLocalName(_item.GetName(i));
                // Only &, < and > are escaped, which is enough for element text content.
                attributeValue = attributeValue.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

                sb.AppendFormat("<{0}>{1}</{0}>", attributeName, attributeValue);
            }
        }

        /// <summary>
        /// Converts string from the source encoding to the target encoding.
        /// </summary>
        /// <param name="input">input string.</param>
        /// <param name="sourceEnc">source encoding</param>
        /// <param name="targetEnc">resulting encoding</param>
        /// <param name="validateReverseDirection">bool validate of conversion can be safely converted back</param>
        /// <returns></returns>
        public static string GetStringEncodedAs(string input, System.Text.Encoding sourceEnc, System.Text.Encoding targetEnc, bool validateReverseDirection = true)
        {
            //sanity check
            if (string.IsNullOrEmpty(input))
                return input;
            // Encoding.Default is UTF-8 on .NET 8, so there this conversion returns the input
            // unchanged.
            byte[] encodedBytes = sourceEnc.GetBytes(input);
            string encodedString = targetEnc.GetString(encodedBytes);
            if (validateReverseDirection)
            {
                //let's check we can safely return this string back!
                byte[] validationBytes = targetEnc.GetBytes(encodedString);
                if (sourceEnc.GetString(validationBytes) != input)
                    return input; // cannot convert back, return original
            }
            return encodedString;
        }

        /// <summary>
        /// Measure and retrieve a LayerBlock describing the extents of a feature.
        /// </summary>
        /// <returns>A LayerBlock of the features enclosing bounding box.</returns>
        public override LayerBlock GetBoundingBox()
        {
            if (_item.IsDBNull(2)) {
                return null;
            }

            string geometry = _item.GetString(2);
            var gmlElement = "gml:coordinates";
            // Any "posList" after the first character switches the parser to posList coordinates.
            if (geometry.IndexOf("posList") > 0) {
                gmlElement = "posList";
            }

            // Takes the text between the opening tag's ">" and its closing tag.
            int start = geometry.IndexOf(">", geometry.IndexOf("<" + gmlElement, StringComparison.Ordinal) + ("<" + gmlElement).Length, StringComparison.Ordinal) + 1;
            int end = geometry.IndexOf(("</" + gmlElement), start, StringComparison.Ordinal);
            string[] splitCoordinates = geometry.Substring(start, end - start).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

            bool? isLatLon = null;
            // The EPSG check needs an index above 1, unlike the SDO check, which accepts 0.
            if (geometry.IndexOf("SDO:8307", StringComparison.Ordinal) > -1 || geometry.IndexOf("EPSG:4326", StringComparison.Ordinal) > 1) {
                isLatLon = true;
            }

            if (geometry.StartsWith("<gml:Box")) {
                return ParseGmlBox(splitCoordinates, isLatLon);
            }
            else {
                return ParseGmlPolygon(splitCoordinates, isLatLon);
            }
        }

        private LayerBlock ParseGmlPolygon(string[] coordinateStringParts, bool? isLatLon)
        {
            // Six parts or fewer are treated as a single point: the first pair is used for both
            // corners.
            if (coordinateStringParts.Length <= 6) {
                return CreateLayerBlock(coordinateStringParts[0], coordinateStringParts[1], coordinateStringParts[0], coordinateStringParts[1], isLatLon);
            }
            else {
                // Ten parts take the corners from pairs 0 and 2; any other count from pairs 0 and
                // 3. For 10 numbers that means indices 0,1 and 4,5.
                int invalidPoints = (coordinateStringParts.Length == 10) ? 0 : 2;

                return CreateLayerBlock(coordinateStringParts[0], coordinateStringParts[1], coordinateStringParts[4 + invalidPoints], coordinateStringParts[5 + invalidPoints], isLatLon);
            }
        }

        private static LayerBlock ParseGmlBox(string[] coordinateStringParts, bool? isLatLon)
        {
            if (coordinateStringParts.Length == 2 || coordinateStringParts.Length == 3) {
                return CreateLayerBlock(coordinateStringParts[0], coordinateStringParts[1], coordinateStringParts[0], coordinateStringParts[1], isLatLon);
            }
            else {
                // Four parts form two 2D corners; any other count is read as 3D, so the second
                // corner starts at index 3.
                int s = (coordinateStringParts.Length == 4) ? 0 : 1;

                return CreateLayerBlock(coordinateStringParts[0], coordinateStringParts[1], coordinateStringParts[2+s], coordinateStringParts[3+s], isLatLon);
            }
        }

        private static LayerBlock CreateLayerBlock(string x1, string y1, string x2, string y2, bool? isLatLon)
        {
            if (isLatLon.HasValue) {
                return new LayerBlock(Double.Parse(x1, CultureInfo.InvariantCulture), Double.Parse(y1, CultureInfo.InvariantCulture), Double.Parse(x2, CultureInfo.InvariantCulture), Double.Parse(y2, CultureInfo.InvariantCulture), isLatLon.Value);
            }
            else {
                return new LayerBlock(Double.Parse(x1, CultureInfo.InvariantCulture), Double.Parse(y1, CultureInfo.InvariantCulture), Double.Parse(x2, CultureInfo.InvariantCulture), Double.Parse(y2, CultureInfo.InvariantCulture));
            }
        }

        public override bool HasPropertyNamedId
        {
            get
            {
                // Only attribute columns are checked, and the name must be exactly "id",
                // case-sensitively.
                for (int i = 3; i < _item.FieldCount; i++) {
                    if (_item.GetName(i) == "id") {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        static Dictionary<Type, System.Reflection.MethodInfo> _typeToMethod = new Dictionary<Type, System.Reflection.MethodInfo>();
    }
}
