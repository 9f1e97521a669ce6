/*
 * Parses a search string into an ExpressionDescriptor tree and prints such a tree back as text.
 * Parse handles a leading bracket group through FindBracketsExpression and otherwise matches one
 * comparison with a regular expression. In both cases, text after a logical operator goes back
 * into Parse, so chains nest to the right with no precedence between AND and OR. Both regular
 * expressions are built from the instance's operator lists, which the constructor can replace.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Catalog.API.Utilities
{
    public class SearchStringParser
    {
        //Default operators
        private readonly string[] _ComparisonOperators = new[] { "=", "!=", ">=", ">", "<=", "<", "~", "!~", "IS", "Like" };
        private readonly string[] _LogicalOperators = new[] { "AND", "OR" };

        public SearchStringParser() { }
        /// <summary>
        /// A null or empty array keeps the matching default list.
        /// </summary>
        public SearchStringParser(string[] comparisonOperators, string[] logicalOperators)
        {
            if (comparisonOperators != null && comparisonOperators.Length > 0)
            {
                _ComparisonOperators = comparisonOperators;
            }
            if (logicalOperators != null && logicalOperators.Length > 0)
            {
                _LogicalOperators = logicalOperators;
            }
        }

        public ExpressionDescriptor Parse(string expression)
        {
            if (string.IsNullOrEmpty(expression?.Trim()))
            {
                throw new ExpressionNotValidException("Invalid search string: the expression is empty.");
            }

            expression = expression.Trim();

            if (expression.StartsWith("("))
            {
                var expressionBrackets = FindBracketsExpression(expression);
                if (expressionBrackets == null)
                {
                    throw new ExpressionNotValidException("Invalid search string: mismatched or missing closing brackets. " +
                        "Please ensure all opening brackets have corresponding closing brackets.");
                }
                // The group is split off and loses its outer brackets. For "(a=1) AND b=2" the
                // left side is "a=1", the operator is AND and the right side is "b=2".
                var rest = expression.Substring(expressionBrackets.Length);
                expressionBrackets = expressionBrackets.Substring(1, expressionBrackets.Length - 2);
                if (rest.Trim().Length > 0)
                {
                    // Text after a group must be whitespace, a logical operator, whitespace and
                    // more text, so "(a=1)b=2" throws.
                    var matchLogicalOperatorAndRest = Regex.Match(rest, @"^\s+(" + string.Join('|', _LogicalOperators.Select(x => Regex.Escape(x))) + @")\s+([\s\S]+)$", RegexOptions.IgnoreCase);
                    if (!matchLogicalOperatorAndRest.Success)
                    {
                        throw new ExpressionNotValidException("Invalid search string: please check the syntax and try again.");
                    }
                    return new ExpressionDescriptor
                    {
                        LeftExpression = Parse(expressionBrackets),
                        LogicalOperator = matchLogicalOperatorAndRest.Groups[1].Value.Trim(),
                        RightExpression = Parse(matchLogicalOperatorAndRest.Groups[2].Value)
                    };
                }
                else
                {
                    return Parse(expressionBrackets);
                }
            }

            // The groups are: 1 the field, bare or quoted, made of letters, digits, dot, hyphen
            // and underscore; 2 the comparison operator; 3 the value, quoted or a run of non-space
            // text; 4 the optional tail, with 5 its logical operator and 6 the rest. Operators are
            // tried in list order. With the defaults, "a>=5" takes ">=" before ">" could match and
            // leave the value "=5".
            var match = Regex.Match(expression, @"^('[0-9a-zA-Z.\-_]+?'|""[0-9a-zA-Z.\-_]+?""|[0-9a-zA-Z.\-_]+)\s*(" 
                            + string.Join('|', _ComparisonOperators.Select(x => Regex.Escape(x))) 
                            + @")\s*('[^']+?'|""[^""]+?""|[\S]+)(\s+(" 
                            + string.Join('|', _LogicalOperators.Select(x => Regex.Escape(x))) 
                            + @")\s+([\s\S]+))?$", RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                throw new ExpressionNotValidException("Invalid search string: please check the syntax and try again.");
            }

            // One pair of enclosing quotes is removed and the value stays a string, so 5 is kept
            // as the text "5".
            var fieldName = RemoveQuotes(match.Groups[1].Value);
            var fieldValue = RemoveQuotes(match.Groups[3].Value);

            var comparisonNode = new ExpressionDescriptor
            {
                FieldName = fieldName,
                ComparisonOperator = match.Groups[2].Value,
                FieldValue = fieldValue
            };

            if (string.IsNullOrEmpty(match.Groups[4].Value))
            {
                return comparisonNode;
            }
            else
            {
                // For "a=1 or b=2 and c=3" this gives a=1 OR (b=2 AND c=3).
                ExpressionDescriptor node = new ExpressionDescriptor
                {
                    LeftExpression = comparisonNode,
                    LogicalOperator = match.Groups[5].Value.Trim(),
                    RightExpression = Parse(match.Groups[6].Value)
                };
                return node;
            }
        }

        /// <summary>
        /// Returns the text from the opening bracket through its matching closing one, skipping
        /// brackets inside quotes. For "(a=1) and (b=2)" the depth returns to zero at index 4, and
        /// the check at the start of index 5 returns "(a=1)".
        /// </summary>
        private string FindBracketsExpression(string expression)
        {
            bool isOcuuredClosingBracket = false;
            int counter = 0;
            var quotationMark = "";
            for (int i = 0; i < expression.Length; i++)
            {
                //condition to eliminate expression '(a=(or)b) and (c and d)'
                if (counter == 0 & isOcuuredClosingBracket) { return expression.Substring(0, i); }

                //ignore text in quotation
                //e.g (a="(bc)")
                if (quotationMark != "" && expression[i].ToString() != quotationMark)
                {
                    continue;
                }
                else if (quotationMark != "" && expression[i].ToString() == quotationMark)
                {
                    quotationMark = "";
                    continue;
                }
                else if (quotationMark == "" && (expression[i].ToString() == "\"" || expression[i].ToString() == "'"))
                {
                    quotationMark = expression[i].ToString();
                    continue;
                }

                if (expression[i] == '(')
                {
                    if (counter == 0) { isOcuuredClosingBracket = true; }
                    counter++;
                }
                else if (expression[i] == ')')
                {
                    counter--;
                }
            }

            // A string that is one whole group, such as "(a=1)", ends the loop before that check
            // runs. An unclosed bracket or quote leaves the depth above zero and gives null.
            if (counter == 0 & isOcuuredClosingBracket) { return expression; }

            return null;
        }

        private string RemoveQuotes(string input)
        {
            if (input == null) { return input;  } 
            // Removes one pair of double quotes enclosing the whole string, then one pair of
            // single quotes, each only when no quote of that kind sits inside.
            return Regex.Replace(Regex.Replace(input, @"^""([^""]*)""$", "$1"), @"^'([^']*)'$", "$1");
        }

        /// <summary>
        /// Leaves print as "field op value" and inner nodes as "(left op right)". A tree parsed
        /// from "a=1 and b=x" prints as "(a = "1" and b = "x")", because parsed values are strings
        /// and FormatValue wraps strings in double quotes.
        /// </summary>
        public string BuildSearchString(ExpressionDescriptor node, string columnToReplace = "", string valueToReplace = "")
        {
            if (node == null)
            {
                return string.Empty;
            }

            if (node.LeftExpression == null && node.RightExpression == null)
            {
                return $"{node.FieldName} {node.ComparisonOperator} {FormatValue(node.FieldValue)}";
            }

            string left = BuildSearchString(node.LeftExpression, "", "");
            string right = BuildSearchString(node.RightExpression, "", "");

            return $"({left} {node.LogicalOperator} {right})";
        }

        private string FormatValue(object value)
        {
            if (value is string)
            {
                return $"\"{value}\"";
            }
            return value.ToString();
        }
    }
}
