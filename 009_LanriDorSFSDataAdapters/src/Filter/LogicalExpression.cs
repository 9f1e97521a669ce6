/*
 * Combines two criteria with the binary operator a subclass names, and renders both operands
 * recursively into SQL, catalog or XPath form. The SQL form always keeps both sides in
 * parentheses. In the catalog and XPath forms, a TrueExpression operand or an empty XPath is left
 * out as no restriction.
 */
using System.Data.Common;

using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    abstract class LogicalExpression : AbstractCriterion
    {
        AbstractCriterion _left;
        AbstractCriterion _right;

        protected abstract string Operator
        {
            get;
        }

        public LogicalExpression(AbstractCriterion left, AbstractCriterion right)
        {
            _left = left;
            _right = right;
        }

        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            return "(" + _left.GetSql(dialect, tInfo, command) + ") " + Operator + " (" + _right.GetSql(dialect, tInfo, command) + ")";
        }

        public override string GetCatalogQuery()
        {
            // Only the type is checked, so any TrueExpression operand is dropped whatever the
            // operator.
            if (_left is TrueExpression)
            {
                return _right.GetCatalogQuery();
            }
            if (_right is TrueExpression)
            {
                return _left.GetCatalogQuery();
            }
            return "(" + _left.GetCatalogQuery() + ") " + Operator + " (" + _right.GetCatalogQuery() + ")";
        }

        public override string GetXPath(string ns, string layerName)
        {
            string left = _left.GetXPath(ns, layerName);
            string right = _right.GetXPath(ns, layerName);
            // An empty XPath (a true or box operand) holds for every feature.
            if (left.Length == 0 || right.Length == 0)
            {
                // With or, one empty side makes the whole XPath empty; otherwise the other side is
                // kept, e.g. "" and "@fid='a.1'" give "@fid='a.1'".
                return Operator == "or" ? string.Empty : left + right;
            }
            return "(" + left + ") " + Operator + " (" + right + ")";
        }
    }
}
