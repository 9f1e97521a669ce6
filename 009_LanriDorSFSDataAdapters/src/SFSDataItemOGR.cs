using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using OGROSR = OSGeo.OGR;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a datareader, for abstracting the logic used against the database.
    /// </summary>
    internal class SFSDataItemOGR : SFSDataItem
    {
        /// <summary>
        /// Databaseobject with item.
        /// </summary>
        private OGROSR.Feature _item;

        /// <summary>
        /// Attributes to only add some of attributes to item.
        /// </summary>
        private Dictionary<string, bool> _attributes;

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataItemOGR"/> class.
        /// </summary>
        /// <param name="item">Databaseobject with item.</param>
        /// <param name="attributes">Attributes to only add some of attributes to item.</param>
        public SFSDataItemOGR(OGROSR.Feature item, Dictionary<string, bool> attributes)
            : base()
        {
            // The attribute filter may be null, in which case every field is written.
            _item = item;
            _attributes = attributes;
        }

        /// <summary>
        /// Gets the id of item.
        /// </summary>
        /// <returns>Id of item.</returns>
        public override string GetId()
        {
            // The OGR feature id becomes the GML fid suffix, formatted without culture so it never
            // carries group separators.
            return _item.GetFID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Check for item geometry.
        /// </summary>
        /// <value>
        /// Whether item has geometry.
        /// </value>
        public override bool HasGeometry
        {
            get
            {
                // The geometry is only borrowed from the feature, and a null reference means the
                // feature has none.
                using (OGROSR.Geometry geometry = _item.GetGeometryRef())
                {
                    return geometry != null;
                }
            }
        }

        /// <summary>
        /// Appends the geometry to string builder.
        /// </summary>
        /// <param name="sb">String builder.</param>
        public override void AppendGeometry(StringBuilder sb)
        {
            using (OGROSR.Geometry geometry = _item.GetGeometryRef())
            {
                // Dropping the measure keeps the exported GML to plain coordinates.
                geometry.SetMeasured(0);
                sb.Append(geometry.ExportToGML());
            }
        }

        /// <summary>
        /// Appends the attributes to string builder.
        /// </summary>
        /// <param name="sb">String builder.</param>
        public override void AppendAttributes(StringBuilder sb)
        {
            for (int i = 0; i < _item.GetFieldCount(); i++)
            {
                string value = string.Empty;
                // An unset field is still written, as an empty element.
                if (_item.IsFieldSet(i))
                {
                    value = GetValue(i);

                    // Field types GetValue does not handle are skipped entirely rather than
                    // written empty.
                    if (value == null)
                    {
                        continue;
                    }
                }

                string fieldName = string.Empty;
                using (OGROSR.FieldDefn fieldDef = _item.GetFieldDefnRef(i))
                {
                    fieldName = XmlConvert.EncodeName(fieldDef.GetName());
                    // The filter keys ignore case, so "NAME" in the layer matches an attribute
                    // selected as "name".
                    if (_attributes != null && !_attributes.ContainsKey(fieldName))
                    {
                        continue;
                    }
                }

                // Encode the xml reserved characters
                value = value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                // Field names are encoded as valid XML element names; the value is entity-encoded.
                sb.AppendFormat("<{0}>{1}</{0}>", fieldName, value);
            }
        }

        /// <summary>
        /// Gets the value of field as string.
        /// </summary>
        /// <param name="i">Number of field field.</param>
        /// <returns>String value of field.</returns>
        private string GetValue(int i)
        {
            switch (_item.GetFieldType(i))
            {
                case OGROSR.FieldType.OFTBinary:
                    return _item.GetFieldAsString(i);
                case OGROSR.FieldType.OFTDate:
                case OGROSR.FieldType.OFTDateTime:
                case OGROSR.FieldType.OFTTime:
                {
                    int word1, word2, word3, word4, word5;
                    float word6;
                    int word7;
                    // Only year, month and day are used; the time parts and time zone flag are
                    // read and discarded.
                    _item.GetFieldAsDateTime(i, out word1, out word2, out word3, out word4, out word5, out word6, out word7);
                    // A date of 2021, 3 and 7 becomes "2021-03-07"; time-only fields also come out
                    // in this form.
                    return string.Format("{0:0000}-{1:00}-{2:00}", word1, word2, word3);
                }
                case OGROSR.FieldType.OFTInteger:
                    return _item.GetFieldAsInteger(i).ToString(CultureInfo.InvariantCulture);
                case OGROSR.FieldType.OFTInteger64:
                    return _item.GetFieldAsInteger64(i).ToString(CultureInfo.InvariantCulture);
                case OGROSR.FieldType.OFTReal:
                    return _item.GetFieldAsDouble(i).ToString(CultureInfo.InvariantCulture);
                case OGROSR.FieldType.OFTString:
                    return _item.GetFieldAsString(i);
                case OGROSR.FieldType.OFTWideString:
                    return _item.GetFieldAsString(i);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the bounding box of item.
        /// NOTE: BoundingBox in 3DML system has Y-axis coordinates inverted.
        /// </summary>
        /// <returns>Item bounding box.</returns>
        public override LayerBlock GetBoundingBox()
        {
            using (OGROSR.Geometry geometry = _item.GetGeometryRef())
            {
                using (OGROSR.Envelope envelope = new OGROSR.Envelope())
                {
                    geometry.GetEnvelope(envelope);
                    // The Y values are passed as MaxY then MinY, so y1 is the top edge as
                    // LayerBlock expects.
                    return new LayerBlock(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
                }
            }
        }

        public override bool HasPropertyNamedId
        {
            get
            {
                // Only the first field named exactly "id", case-sensitive, counts.
                for (int i = 0; i < _item.GetFieldCount(); i++)
                {
                    using (OGROSR.FieldDefn fieldDef = _item.GetFieldDefnRef(i))
                    {
                        if (fieldDef.GetName() == "id")
                            return true;
                    }
                }
                return false;
            }
        }
    }
}
