/*
 * Compares one property with one value through an operator string, in several forms. Without a
 * dialect, the value is checked and inlined into SQL with the property double-quoted. With a
 * dialect, the value is bound as a command parameter typed from the attribute, and string
 * comparisons use the dialect's lower function on both sides. The catalog form maps property names
 * and rewrites like into a wildcard equality; the XPath form calls sfs string functions with
 * literals built by XPathLiteral. Any SQL-building error gives a clause that matches nothing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    class SimpleExpression : AbstractCriterion
    {
        protected string PropertyName { get; set; }
        protected string Value { get; set; }
        protected string Operator { get; set; }

        public SimpleExpression(string propertyName, string value, string @operator)
        {
            PropertyName = propertyName;
            Value = value;
            Operator = @operator;
        }

        /// <summary>
        /// Get the where clause that will be used to select candidate items
        /// </summary>
        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            try
            {
                // The replacement overwrites PropertyName itself, so later catalog and XPath calls
                // on this object see the id column rather than __fid__.
                if (PropertyName == "__fid__")
                {
                    PropertyName = tInfo.IdColumn;
                }
                if (dialect == null)
                {
                    string validatedValue = tInfo.ValidateValueType(PropertyName, Value);
                    // Surrounding single or double quotes are trimmed and inner double quotes
                    // doubled, e.g. 'name' and "name" both become name in double quotes.
                    string quotedPropertyName = "\"" + PropertyName.Trim(new[] { '\"', '\'' }).Replace("\"", "\"\"") + "\"";
                    string clause = quotedPropertyName + Operator + validatedValue;
                    if (Operator.Trim() == "=" && validatedValue.Trim() == "''")
                    {
                        // Equality with an empty literal also matches nulls, e.g. ("name" IS NULL
                        // OR "name" = '').
                        clause = " (" + quotedPropertyName + " IS NULL OR " + clause + ") ";
                    }
                    else if (Operator.Trim() == "=" || Operator.Trim() == "<>")
                    {
                        // For = and <> on Double attributes, both sides are rounded to 14 decimal
                        // places, e.g. ROUND("price", 14) = ROUND(0.1, 14); tables whose name ends
                        // in .shp, in any case, skip this.
                        if (!Regex.IsMatch(tInfo.TableName ?? "", @"\.shp$", RegexOptions.IgnoreCase))
                        {
                            LayerAttribute attribute = tInfo.Attributes.Find(x => x.Name == PropertyName);
                            if (attribute != null && attribute.Type == LayerAttributeType.Double)
                            {
                                clause = "ROUND(" + quotedPropertyName + ", 14)" + Operator + "ROUND(" + validatedValue + ", 14)";
                            }
                        }
                    }

                    return clause;
                }
                else
                {
                    // Attributes missing from tInfo, or of types other than Double and Integer,
                    // are bound as strings.
                    Type propertyType = typeof(string);
                    LayerAttribute attribute = tInfo.Attributes.Find(x => x.Name == PropertyName);
                    if (attribute != null && attribute.Type == LayerAttributeType.Double)
                    {
                        propertyType = typeof(double);
                    }
                    if (attribute != null && attribute.Type == LayerAttributeType.Integer)
                    {
                        propertyType = typeof(long);
                    }

                    DbType type = GetDbType(propertyType);
                    string valueToInsert = Value;
                    DbParameter param = AddParameter(command, valueToInsert, type);
                    valueToInsert = dialect.GetParameterPrefix() + param.ParameterName;
                    string propertyColumnName = dialect.QualifiedColumnName(PropertyName);
                    // String parameters wrap both sides in lower, so a stored value main matches
                    // the value Main through lower(column) = lower(parameter).
                    string propertyName = param.DbType == DbType.String ? dialect.SetLowerCase(propertyColumnName) : propertyColumnName;
                    string valueName = param.DbType == DbType.String ? dialect.SetLowerCase(valueToInsert) : valueToInsert;
                    string clause = propertyName + Operator + valueName;
                    if (Operator.Trim() == "=" && Value == "")
                    {
                        // As in the inline branch, equality with an empty value also accepts null
                        // columns; the null test uses the column without lower.
                        clause = " (" + propertyColumnName + " IS NULL OR " + clause + ") ";
                    }
                    return clause;
                }
            }
            catch
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios'
                // Any exception yields "not (1 = 1)", so the query returns no rows.
                return Restrictions.Not(Restrictions.True()).GetSql(dialect, tInfo, command);
#pragma warning restore CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios'
            }
        }

        public override string GetCatalogQuery()
        {
            FilterToCatalogMapper mapper = new FilterToCatalogMapper();
            string modifiededPropertyName = mapper[PropertyName];
            string unescapedValue = Value;
            string modifiedOperator = Operator;
            if (Operator.Trim() == "like")
            {
                // like becomes equality with * as the wildcard, e.g. road% becomes ='road*'.
                unescapedValue = unescapedValue.Replace("%", "*");
                modifiedOperator = "=";
            }
            // Single quotes are escaped with a backslash, e.g. O'Neil becomes 'O\'Neil'.
            string modifiedValue = "'" + unescapedValue.Replace("'", "\\'") + "'";

            if (modifiededPropertyName.Equals("AnyText", StringComparison.InvariantCultureIgnoreCase))
            {
                // For AnyText, only the quoted value is returned, with no property name or
                // operator.
                return modifiedValue;
            }

            if (modifiededPropertyName == "id")
            {
                // For id, the quoted value is replaced by what CertificationIdToCatalogId returns
                // for the raw value.
                modifiedValue = mapper.CertificationIdToCatalogId(unescapedValue);
            }

            return modifiededPropertyName + modifiedOperator + modifiedValue;
        }

        public override string GetXPath(string ns, string layerName)
        {
            string modifiedOperator = Operator;
            if (Operator.Trim() == "<>")
            {
                modifiedOperator = "!=";
            }
            if (Operator.Trim() == "like")
            {
                // The SQL wildcards become a regular expression, e.g. ro_d% becomes "ro.d.*";
                // other regex characters in the value are kept as they are.
                return "sfs:string-regexmatch(" + ns + ":" + PropertyName + "," + XPathLiteral(Value.Replace("_",".").Replace("%", ".*"), '"') + ")";
            }
            // The result of sfs:string-compare is compared with 0 using the same operator, e.g. Gt
            // on p with 5 gives sfs:string-compare(ns:p,'5') > 0.
            return "sfs:string-compare("+ ns + ":" + PropertyName +"," + XPathLiteral(Value, '\'') + ")" + modifiedOperator +"0";
        }

        internal static string XPathLiteral(string value, char quote)
        {
            value = value ?? "";
            // XPath 1.0 literals cannot escape a quote, so the value is wrapped in whichever quote
            // it lacks, or split into a concat call when it holds both.
            char other = quote == '"' ? '\'' : '"';
            if (value.IndexOf(quote) < 0)
            {
                return quote + value + quote;
            }
            if (value.IndexOf(other) < 0)
            {
                return other + value + other;
            }
            // e.g. a'b"c with quote ' gives concat('a',"'",'b"c').
            return "concat(" + quote + value.Replace(quote.ToString(), quote + "," + other + quote + other + "," + quote) + quote + ")";
        }
    }
}
