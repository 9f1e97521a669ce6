using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
    public class TableInformation
    {
        int? _srid;

        public string IdColumn { get; private set; }
        public string GeomColumn { get; private set; }
        public string Srid
        {
            get
            {
                if (_srid != null)
                    return _srid.Value.ToString(CultureInfo.InvariantCulture);
                else
                    return "null";
            }
        }

        public string TableName { get; private set; }

        public List<LayerAttribute> Attributes { get; private set; }

        private Dictionary<string, Type> _columnTypes = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);

        public TableInformation(List<LayerAttribute> attributes, string tableName, string idColumn, Type idColumnType, string geomColumn, int? srid)
        {
            // With no id column the name "_fid_" is used, and its type is registered under that
            // name.
            IdColumn = idColumn ?? "_fid_";
            GeomColumn = geomColumn;
            TableName = tableName;
            _srid = srid;
            _columnTypes[IdColumn] = idColumnType;

            SetAttributes(attributes);
        }


        /// <summary>
        /// An OGR layer: its feature ids are integers and its geometry is no column of its own.
        /// </summary>
        public TableInformation(List<LayerAttribute> attributes, string tableName, string idColumn)
            : this(attributes, tableName, idColumn, typeof(long), null, null)
        {
        }

        public TableInformation(string tableName, string idColumn, Type idColumnType, string geomColumn, int? srid)
            : this(new List<LayerAttribute>(), tableName, idColumn, idColumnType, geomColumn, srid)
        {
        }

        public void SetAttributes(List<LayerAttribute> attributes)
        {
            // Only selected attributes are listed, but every attribute's type is registered so
            // unselected columns can still be checked.
            Attributes = attributes.FindAll(a => a.Selected);
            foreach (LayerAttribute at in attributes)
            {
                _columnTypes[at.Name] = CLRTypeFromAttributeType(at.Type);
            }
        }

        public string ValidateValueType(string columnName, string value)
        {
            if (!_columnTypes.ContainsKey(columnName))
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_UnknownProperty"), columnName));
            }

            Type type = _columnTypes[columnName];
            // The lookup ignores case, so a column name may be given in any casing.
            TypeConverter tc = TypeDescriptor.GetConverter(_columnTypes[columnName]);

            // This throws exceptions if the type is not correct!!!
            tc.ConvertFromString(null, CultureInfo.InvariantCulture, value);

            // Add the "'" needed by Oracle and Postgresql
            if (type == typeof(string) || type == typeof(DateTime))
                value = "'" + value.Replace("'", "''") + "'";

            return value;
        }

        /// <summary>
        /// Converts the specified value to type used in database in datatransfer.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="value">The value.</param>
        /// <returns>
        /// Converted value.
        /// </returns>
        /// <exception cref="System.Exception">
        /// </exception>
        public object ToTypedValue(string columnName, string value)
        {
            if (!_columnTypes.ContainsKey(columnName))
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_UnknownProperty"), columnName));
            }
            // Null means a database NULL, while an empty string means the type's default.
            if (value == null)
                return DBNull.Value;

            Type thisType = _columnTypes[columnName];
            if (value == string.Empty)
            {
                // Empty gives 0 for int and double, DateTime.MinValue for dates and an empty
                // string for anything else.
                return DefaultValue(thisType);
            }

            try
            {
                return TypeDescriptor.GetConverter(_columnTypes[columnName]).ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception e)
            {
                // Conversion failures are rethrown with the column name and the original error
                // inside.
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_IncorrectType"), columnName), e);
            }

        }

        /// <summary>
        /// Return default value for the type.
        /// </summary>
        /// <param name="propertyType">Inspected type</param>
        /// <returns>Default value of given type.</returns>
        private object DefaultValue(Type propertyType)
        {
            if (propertyType == typeof(int))
                return (int)0;
            if (propertyType == typeof(double))
                return 0.0d;
            if (propertyType == typeof(DateTime))
                return DateTime.MinValue;

            return String.Empty;
        }

        /// <summary>
        /// Returns Type used in CLR in match with the given layer type.
        /// </summary>
        /// <param name="layerAttributeType">Type of the layer attribute as string.</param>
        /// <returns>CLR type used for the layer type.</returns>
        private static Type CLRTypeFromAttributeType(LayerAttributeType layerAttributeType)
        {
            switch (layerAttributeType)
            {
                case LayerAttributeType.Integer:
                    return typeof(int);
                case LayerAttributeType.Double:
                    return typeof(double);
                case LayerAttributeType.Date:
                    return typeof(DateTime);
                case LayerAttributeType.Unknown:
                default:
                    return typeof(string);
            }
        }

    }
}
