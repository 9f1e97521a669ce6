/*
 * Filters features by their id. The constructor keeps only the part after the last dot of a value
 * such as layer.42. GetSql either inlines the checked value or binds it as a command parameter
 * whose type is guessed from its text. Any failure turns into a clause that matches nothing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;

using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    class IdExpression : AbstractCriterion
    {
        protected string Value { get; set; }

        public IdExpression(string value)
        {
            Value = value;
            // e.g. "roads.42" and "a.b.42" both keep "42"; a value whose only dot is its first
            // character, such as ".42", is kept whole.
            int index = value.LastIndexOf(".");
            if (index > 0)
            {
                Value = value.Substring(index + 1);
            }
        }

        /// <summary>
        /// Get the where clause that will be used to select candidate items
        /// </summary>
        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            try
            {
                if (dialect == null)
                {
                    // With no dialect, the table and id names go in unquoted and the value is
                    // checked by tInfo.ValidateValueType.
                    return tInfo.TableName + "." + tInfo.IdColumn + " = " + tInfo.ValidateValueType(tInfo.IdColumn, Value);
                }
                else
                {
                    string valueToInsert = Value;
                    // The guessed type sets the parameter's DbType, and the clause refers to the
                    // parameter by the dialect's prefix, such as @ or :.
                    DbType typeOfValue = GetTypeOfValue(valueToInsert);
                    DbParameter param = AddParameter(command, valueToInsert, typeOfValue);
                    valueToInsert = dialect.GetParameterPrefix() + param.ParameterName;
                    return dialect.QualifiedColumnName(tInfo.TableName, tInfo.IdColumn) + " = " + valueToInsert;
                }
            }
            catch
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios'
                // Any exception yields "not (1 = 1)", so the query returns no rows instead of
                // failing.
                return Restrictions.Not(Restrictions.True()).GetSql(dialect, tInfo, command);
#pragma warning restore CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios'
            }
        }

        private DbType GetTypeOfValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // If the value is null or empty then it is faster to treat it as string. The empty id
                // does not match anyway.
                return DbType.String;
            }

            long lv;
            // NumberStyles.Number allows signs, decimals and thousands separators, so "42" and
            // "1,000" become Int64, "4.5" becomes Double and "abc" stays String.
            if (long.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out lv))
            {
                return DbType.Int64;
            }

            double dv;
            if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out dv))
            {
                return DbType.Double;
            }

            return DbType.String;
        }

        public override string GetCatalogQuery()
        {
            return "id = " + Value;
        }

        public override string GetXPath(string ns, string layerName)
        {
            // e.g. layer roads and value 42 give @fid='roads.42'.
            return "@fid=" + SimpleExpression.XPathLiteral(layerName + "." + Value, '\'');
        }
    }
}
