/*
 * Base for filter criteria that render one condition three ways: a SQL clause that places its
 * values as parameters on a DbCommand, a catalog query string, and an XPath expression.
 * AddParameter is the shared helper for putting a value on the command. GetDbType chooses that
 * value's DbType from its CLR type through typeMap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    public abstract class AbstractCriterion
    {
        /// <summary>
        /// Shared by every criterion and every command, so parameter names keep counting up (p0,
        /// p1, p2, ...) across the process instead of restarting per query.
        /// </summary>
        private static int counter = 0;
        /// <summary>
        /// The command receives any parameters the clause needs; the two-argument overload below
        /// passes null here.
        /// </summary>
        public abstract string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command);

        /// <summary>
        /// The clause with its values written inline, for OGR sources that take no parameters.
        /// </summary>
        public string GetSql(DialectBase dialect, TableInformation tInfo)
        {
            return GetSql(dialect, tInfo, null);
        }
        protected DbParameter AddParameter(DbCommand command, object value, DbType propertyType = DbType.String)
        {
            var param = command.CreateParameter();
            // The name is built before the increment, so the first parameter ever created is p0
            // and the next one p1.
            param.ParameterName = "p" + counter;
            param.DbType = propertyType;
            counter++;
            param.Value = value;
            // Int64 and Double values are turned to text and parsed with the invariant culture, so
            // a string "42" becomes the long 42 and "3.5" the double 3.5; other DbTypes and null
            // values are kept as passed.
            if (param.Value != null && param.DbType == DbType.Int64)
            {
                param.Value = Int64.Parse(param.Value.ToString(), CultureInfo.InvariantCulture);
            }
            if (param.Value != null && param.DbType == DbType.Double)
            {
                param.Value = Double.Parse(param.Value.ToString(), CultureInfo.InvariantCulture);
            }
            command.Parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Keyed by Type.FullName, and a nullable type has a different FullName from its underlying
        /// type, which is why each value type is listed twice.
        /// </summary>
        public static Dictionary<string, DbType> typeMap = new Dictionary<string, DbType>
	            {
	                {typeof(byte).FullName, DbType.Byte},
	                {typeof(sbyte).FullName, DbType.SByte},
	                {typeof(short).FullName, DbType.Int16},
	                {typeof(ushort).FullName, DbType.UInt16},
	                {typeof(int).FullName, DbType.Int32},
	                {typeof(uint).FullName, DbType.UInt32},
	                {typeof(long).FullName, DbType.Int64},
	                {typeof(ulong).FullName, DbType.UInt64},
	                {typeof(float).FullName, DbType.Single},
	                {typeof(double).FullName, DbType.Double},
	                {typeof(decimal).FullName, DbType.Decimal},
	                {typeof(bool).FullName, DbType.Boolean},
	                {typeof(string).FullName, DbType.String},
	                {typeof(char).FullName, DbType.StringFixedLength},
	                {typeof(Guid).FullName, DbType.Guid},
	                {typeof(DateTime).FullName, DbType.DateTime},
	                {typeof(DateTimeOffset).FullName, DbType.DateTimeOffset},
	                {typeof(byte[]).FullName, DbType.Binary},
	                {typeof(byte?).FullName, DbType.Byte},
	                {typeof(sbyte?).FullName, DbType.SByte},
	                {typeof(short?).FullName, DbType.Int16},
	                {typeof(ushort?).FullName, DbType.UInt16},
	                {typeof(int?).FullName, DbType.Int32},
	                {typeof(uint?).FullName, DbType.UInt32},
	                {typeof(long?).FullName, DbType.Int64},
	                {typeof(ulong?).FullName, DbType.UInt64},
	                {typeof(float?).FullName, DbType.Single},
	                {typeof(double?).FullName, DbType.Double},
	                {typeof(decimal?).FullName, DbType.Decimal},
	                {typeof(bool?).FullName, DbType.Boolean},
	                {typeof(char?).FullName, DbType.StringFixedLength},
	                {typeof(Guid?).FullName, DbType.Guid},
	                {typeof(DateTime?).FullName, DbType.DateTime},
	                {typeof(DateTimeOffset?).FullName, DbType.DateTimeOffset},
	            };

        public abstract string GetCatalogQuery();
        
        protected DbType GetDbType(Type source)
        {
            // A null or unlisted type falls back to String, e.g. typeof(int?) gives Int32 but
            // typeof(TimeSpan) gives String.
            if (source == null || !typeMap.ContainsKey(source.FullName))
            {
                return DbType.String;
            }

            return typeMap[source.FullName];
        }

        public abstract string GetXPath(string ns, string layerName);
    }
}
