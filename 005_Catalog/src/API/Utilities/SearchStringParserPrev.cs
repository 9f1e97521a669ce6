/*
 * Turns a textual query directly into an NHibernate criterion without building a tree.
 * ConvertQueryToCriterion splits the query at an and/or whose two halves have balanced brackets
 * and recurses into both halves. BuildCriterion parses a single comparison and maps its field name
 * and value through the optional FieldDetails dictionary. BuildICriterion then coerces string
 * values to bool, date or long and maps the operator onto Restrictions; it is also the leaf step
 * for ExpressionDescriptor trees. The field name "alias", in any case, stands for two joined alias
 * properties that are tested together.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using NHibernate.Criterion;
using NHibernate;
using Catalog.Model;

namespace Catalog.API.Utilities
{
    public class SearchStringParserPrev
    {
        /// <summary>
        /// Convert query to criterion
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static ICriterion ConvertQueryToCriterion(string query, Dictionary<string, FieldDetails> fieldsTranslate = null)
        {
            // Candidate split points are every whitespace-delimited and/or outside quotes; each or is tried before any and, left to right.
            var matchesOperators = Regex.Matches(query, @"\s+(?<oper>and|or)\s+(?=(?:[^'""]*['""][^'""]*['""])*[^'""]*$)", RegexOptions.IgnoreCase);
            // With no and/or outside quotes, the whole query is one comparison.
            if (matchesOperators.Count == 0)//without logical operators
            {
                return BuildCriterion(query, fieldsTranslate);
            }
            else//with logical operators
            {
                // Because the sort is stable, "a=1 and b=2 or c=3" is tried first at the or,
                // giving (a=1 and b=2) OR c=3. The first split whose halves pass the bracket check
                // returns at once.
                foreach (Match matchOperator in matchesOperators.Cast<Match>().OrderBy(m => m.Groups["oper"].Value.ToLower() == "or" ? 0 : 1))
                {
                    var leftExpr = query.Substring(0, matchOperator.Index);
                    var rightExpr = query.Substring(matchOperator.Index + matchOperator.Length);

                    // For "(a=1 or b=2) and c=3", the or split gives "(a=1" and "b=2) and c=3",
                    // which both fail, so the and split is the one used.
                    var leftBracketsOrder = IsWellBrackets(leftExpr);
                    var rightBracketsOrder = IsWellBrackets(rightExpr);
                    //---
                    if (leftBracketsOrder & rightBracketsOrder)
                    {
                        //for brackets like a=15 or (b=2 and c=3)
                        var trimmedLeftExpr = "";
                        var trimmedRightExpr = "";

                        if ((leftExpr.Trim().StartsWith("(") || leftExpr.Trim().EndsWith(")")))
                        {
                            // Trim removes every leading and trailing bracket and space, not just
                            // one pair. The result is kept only if it still balances, so a half
                            // "(a=1) or (b=2)" stays as it is, because "a=1) or (b=2" fails the
                            // check.
                            trimmedLeftExpr = leftExpr.Trim(new char[] { '(', ')', ' ' }); 
                        }
                        if ((rightExpr.Trim().StartsWith("(") || rightExpr.Trim().EndsWith(")")))
                        {
                            trimmedRightExpr = rightExpr.Trim(new char[] { '(', ')', ' ' });
                        }
                        if (trimmedLeftExpr != "" && IsWellBrackets(trimmedLeftExpr))
                        {
                            leftExpr = trimmedLeftExpr;
                        }
                        if (trimmedRightExpr != "" && IsWellBrackets(trimmedRightExpr))
                        {
                            rightExpr = trimmedRightExpr;
                        }

                        //---

                        var leftCriterion = ConvertQueryToCriterion(leftExpr, fieldsTranslate);
                        var rightCriterion = ConvertQueryToCriterion(rightExpr, fieldsTranslate);

                        // A null from either half makes the whole result null.
                        if (leftCriterion == null || rightCriterion == null)
                        {
                            return null;
                        }
                        if (matchOperator.Groups["oper"].Value.ToLower() == "and")
                        {
                            return Restrictions.And(leftCriterion, rightCriterion);
                        }
                        else if (matchOperator.Groups["oper"].Value.ToLower() == "or")
                        {
                            return Restrictions.Or(leftCriterion, rightCriterion);
                        }

                    }
                }
            }
            // Reached when no split had balanced halves, for example "(a=1 or b=2)". One outer
            // bracket pair is stripped and the query is retried; otherwise the result is null.
            query = query.Trim();
            if (query.Length > 2 && query.StartsWith("(") && query.EndsWith(")"))
            {
                query = query.Substring(1, query.Length - 2).Trim();
                return ConvertQueryToCriterion(query, fieldsTranslate);
            }
            return null;
        }

        private static ICriterion BuildCriterion(string query, Dictionary<string, FieldDetails> fieldsTranslate = null)
        {
            // Group 1 is the field up to the operator. Group 2 is the operator; like, in and is
            // need whitespace on both sides and keep it. Group 3 is the value. For "name like
            // 'ab'" this gives field name, operator " like " and value 'ab'.
            var match = Regex.Match(query, @"([\S]+?)\s*(=|<>|<=|>=|<|>|!=|\s+like\s+|\s+in\s+|\s+is\s+)\s*(['""]?.*?['""]?|\w[\w\s]*)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new Exception("Cannot parse expression: " + match);
            }

            var field = match.Groups[1].Value.Replace(" ", "");
            var oper = match.Groups[2].Value;
            var realField = field;
            // Alias lookup and the value parser lookup below both use the lowercased field.
            if ((fieldsTranslate != null) && fieldsTranslate.ContainsKey(field.ToLower()))
            {
                // The name from FieldDetails.Value replaces the field. Keys are looked up
                // lowercased, so they must be stored in lowercase to match.
                realField = fieldsTranslate[field.ToLower()].Value;
            }

            // Every single and double quote is removed from the value, including any inside it.
            var val = (object)match.Groups[3].Value.Replace("'", "").Replace("\"", "");
            if (((fieldsTranslate != null) && fieldsTranslate.ContainsKey(field.ToLower())) && (fieldsTranslate[field.ToLower()].ValueParserFunction != null))
            {
                // The parser function receives the quote-stripped string. If it returns something
                // other than a string, BuildICriterion skips its own conversions.
                val = fieldsTranslate[field.ToLower()].ValueParserFunction(val);
            }

            return BuildICriterion(realField, oper, val);
        }

        /// <summary>
        /// Build NHibernate Criterion using provided field name, operator and value.
        /// 
        /// Pay attention, that a string parameter 'val' can be converted to bool, date or long.
        /// </summary>
        /// <param name="fieldName">Name of the field</param>
        /// <param name="oper">Related operator</param>
        /// <param name="val">Value of the field</param>
        /// <returns>NHibernate Criterion</returns>
        public static ICriterion BuildICriterion(string fieldName, string oper, object val)
        {
            // Only the virtual name "alias" is compared case-insensitively; the other special
            // property paths below must match exactly.
            var lowerFieldName = fieldName?.ToLower() ?? string.Empty;
            string stringVal = val as string;
            if (stringVal != null)
            {
                // For "Active" and "Not Active", the later parses all fail on the unchanged
                // string, so val stays the bool set here.
                if (stringVal == "Active") val = true;
                else if (stringVal == "Not Active") val = false;

                bool b;
                // Conversion order is bool, then date, then long, so a string that parses as a
                // date never becomes a number. A string that parses as none of them stays a
                // string.
                if (bool.TryParse(stringVal, out b))
                {
                    val = b;
                }
                else
                {
                    DateTime date;
                    // Dates are read in the invariant culture, taken as UTC and kept in UTC. The
                    // exact text "0001-01-01 00:00:00" is the exception; it is parsed with the
                    // current culture and default styles.
                    if (stringVal != "0001-01-01 00:00:00" &&
                        DateTime.TryParse(stringVal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
                    {
                        val = date;
                    }
                    else
                    {
                        if (stringVal == "0001-01-01 00:00:00"
                            && DateTime.TryParse(stringVal, out date))
                            val = date;
                        else
                        {
                            long lVal;
                            if (long.TryParse(stringVal, out lVal))
                            {
                                val = lVal;
                            }
                        }
                    }
                }
            }
            // The operator is trimmed and lowercased, so " like " from BuildCriterion and "LIKE"
            // both reach the like case. A null operator falls to the default and throws.
            switch (oper?.Trim().ToLower())
            {
                case "=":
                    // A string value is compared with the property rendered through the SQL str
                    // function, ignoring case, so non-text columns can be matched against text.
                    // Other values use plain equality. For "alias", either alias property may
                    // match.
                    return lowerFieldName != "alias"
                        ? val is string
                            ? Restrictions.Eq(Projections.SqlFunction("str", NHibernateUtil.String,
                                Projections.Property(fieldName)), val.ToString()).IgnoreCase()
                            : Restrictions.Eq(fieldName, val)
                        : Restrictions.Or(Restrictions.Eq("_Alias1.Alias", val).IgnoreCase(),
                            Restrictions.Eq("_Alias2.Alias", val).IgnoreCase());
                case "<>":
                case "!=":
                    // Here the alias properties are named directly, and a row passes only when
                    // each of them is null or differs. The virtual name "alias" gets no special
                    // handling in this case.
                    if ((fieldName == "_Alias1.Alias") || (fieldName == "_Alias2.Alias"))
                    {
                        return Restrictions.And(
                            Restrictions.Or(Restrictions.IsNull("_Alias1.Alias"),
                                Restrictions.Not(Restrictions.Eq("_Alias1.Alias", val).IgnoreCase())),
                            Restrictions.Or(Restrictions.IsNull("_Alias2.Alias"),
                                Restrictions.Not(Restrictions.Eq("_Alias2.Alias", val).IgnoreCase())));
                    }
                    else
                    {
                        // A name ending in a dot and a number is read as a name prefix plus an
                        // item id. "roads.17" excludes items whose name starts with "roads." and
                        // whose Id is 17, rather than comparing the whole name.
                        if (fieldName == "_SpatialItem.Name")
                        {
                            var nameVal = val as string;
                            if (nameVal != null && nameVal.Contains('.'))
                            {
                                var lastDotIndex = nameVal.LastIndexOf('.');
                                var sbstr1 = nameVal.Substring(0, lastDotIndex);

                                long idFromName;
                                if (long.TryParse(nameVal.Substring(lastDotIndex + 1), out idFromName))
                                {
                                    return Restrictions.Not(
                                        Restrictions.And(
                                            Restrictions.InsensitiveLike("_SpatialItem.Name", sbstr1 + ".",
                                                MatchMode.Start),
                                            Restrictions.Eq("_SpatialItem.Id", idFromName)));
                                }
                            }
                        }

                        // Type columns are compared as text through str, ignoring case.
                        if (fieldName == "_SpatialItem.Type" || fieldName == "_DataSource.DataSourceType")
                        {
                            if (val is string)
                            {
                                return Restrictions.Not(Restrictions
                                    .Eq(Projections.SqlFunction("str", NHibernateUtil.String,
                                        Projections.Property(fieldName)), (object)val).IgnoreCase());
                            }
                        }

                        // Rows where the field is null also pass, since NOT (field = value) alone
                        // would not match them.
                        var notEqCriterion = val is string
                            ? Restrictions.Not(Restrictions.Eq(fieldName, val).IgnoreCase())
                            : Restrictions.Not(Restrictions.Eq(fieldName, val));

                        var isNullCriterion = Restrictions.IsNull(fieldName);
                        return Restrictions.Or(notEqCriterion, isNullCriterion);
                    }
                case ">":
                    if (lowerFieldName != "alias")
                    {
                        return Restrictions.Gt(fieldName, val);
                    }
                    else
                    {
                        // For "alias", either alias property satisfying the bound is enough.
                        return Restrictions.Or(Restrictions.Gt("_Alias1.Alias", val).IgnoreCase(), Restrictions.Gt("_Alias2.Alias", val).IgnoreCase());
                    }
                case "<":
                    if (lowerFieldName != "alias")
                    {
                        return Restrictions.Lt(fieldName, val);
                    }
                    else
                    {
                        return Restrictions.Or(Restrictions.Lt("_Alias1.Alias", val), Restrictions.Lt("_Alias2.Alias", val));
                    }
                case ">=":
                    if (lowerFieldName != "alias")
                    {
                        return Restrictions.Ge(fieldName, val);
                    }
                    else
                    {
                        return Restrictions.Or(Restrictions.Ge("_Alias1.Alias", val), Restrictions.Ge("_Alias2.Alias", val));
                    }
                case "<=":
                    if (lowerFieldName != "alias")
                    {
                        return Restrictions.Le(fieldName, val);
                    }
                    else
                    {
                        return Restrictions.Or(Restrictions.Le("_Alias1.Alias", val), Restrictions.Le("_Alias2.Alias", val));
                    }
                case "is":
                    // A value of "not null" means IS NOT NULL; any other value means IS NULL.
                    return string.Equals((val as string)?.Trim(), "not null", StringComparison.OrdinalIgnoreCase)
                        ? Restrictions.IsNotNull(fieldName)
                        : Restrictions.IsNull(fieldName);
                case "like":
                case "*":
                case "~":
                    if ((fieldName == "_SpatialItem.Type" || fieldName == "_DataSource.DataSourceType") && val is string)
                    {
                        return Restrictions.InsensitiveLike(
                            Projections.SqlFunction("str", NHibernateUtil.String, Projections.Property(fieldName)),
                            "%" + val + "%");
                    }

                    // Numeric values are matched as a substring of the property's text, so 12 also
                    // matches 312. These include strings already turned into long above.
                    if (val?.GetType() == typeof(int) || val?.GetType() == typeof(long))
                        return Restrictions.InsensitiveLike(
                            Projections.SqlFunction("str", NHibernateUtil.String, Projections.Property(fieldName)),
                            "%" + val.ToString() + "%");

                    if (lowerFieldName != "alias")
                    {
                        // Other values are wrapped in % for a case-insensitive contains; for
                        // "alias", either property may contain the value.
                        return Restrictions.InsensitiveLike(fieldName, $"%{val}%");
                    }
                    else
                    {
                        return Restrictions.Or(Restrictions.InsensitiveLike("_Alias1.Alias", $"%{val}%"), Restrictions.InsensitiveLike("_Alias2.Alias", $"%{val}%"));
                    }
                case "!~":
                    if (lowerFieldName != "alias")
                    {
                        return Restrictions.Not(Restrictions.InsensitiveLike(fieldName, $"%{val}%"));
                    }
                    else
                    {
                        // The negated contains for "alias" requires that neither alias property
                        // contains the value.
                        return Restrictions.And(Restrictions.Not(Restrictions.InsensitiveLike("_Alias1.Alias", $"%{val}%")),
                        Restrictions.Not(Restrictions.InsensitiveLike("_Alias2.Alias", $"%{val}%")));
                    }
                case "in":
                    var stringVal2 = val as string;
                    // A string value is split on commas. Each trimmed item becomes a bool or a
                    // date when it parses and otherwise stays a string; no item is turned into a
                    // number here.
                    var inArray = stringVal2 != null ? stringVal2.Split(',').Select(v => v.Trim()).Select(v =>
                    {
                        bool boolVal;
                        if (bool.TryParse(v, out boolVal))
                        {
                            return (object)boolVal;
                        }
                        DateTime dateTimeVal;
                        if (DateTime.TryParse(v, out dateTimeVal))
                        {
                            return (object)dateTimeVal;
                        }
                        return v;
                    }).ToArray() : null;
                    if (inArray == null)
                    {
                        // A value that is not a string becomes a one-item list. For example, "5"
                        // was already turned into long 5 above and becomes {5}.
                        inArray = new[] { val };
                    }
                    return lowerFieldName != "alias"
                        ? Restrictions.In(fieldName, inArray)
                        : Restrictions.Or(Restrictions.In("_Alias1.Alias", inArray),
                            Restrictions.In("_Alias2.Alias", inArray));
                default:
                    throw new Exception("Unsupported operator: " + oper);
            }
        }

        /// <summary>
        /// Checks only that the first bracket is not a closing one and that the opening and closing
        /// counts are equal. Brackets inside quotes are counted too, and "a) and (b" fails.
        /// </summary>
        private static bool IsWellBrackets(string expr)
        {
            if (expr == null)
            {
                return false;
            }
            int bracketCountDiff = 0;
            var matchCollectionBr = Regex.Matches(expr, @"[()]").Cast<Match>().OrderBy(x => x.Index).ToList();
            if (matchCollectionBr.Count > 0 && matchCollectionBr[0].Value == ")")
            {
                return false;
            }

            foreach (var br in matchCollectionBr)
            {
                if (br.Value == "(")
                {
                    bracketCountDiff++;
                }
                else
                {
                    bracketCountDiff--;
                }
            }
            return bracketCountDiff == 0;
        }
    }
}
