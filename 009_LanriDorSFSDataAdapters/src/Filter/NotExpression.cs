/*
 * Negates one criterion: the SQL and catalog forms wrap it in "not (...)", while the XPath form
 * compares the inner expression with false.
 */
using System.Data.Common;
using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    class NotExpression : AbstractCriterion
    {
        private AbstractCriterion _builder;

        public NotExpression(AbstractCriterion builder)
        {
            _builder = builder;
        }

        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            return "not (" + _builder.GetSql(dialect, tInfo, command) + ")";
        }

        public override string GetCatalogQuery()
        {
            return "not (" + _builder.GetCatalogQuery() + ")";
        }

        public override string GetXPath(string ns, string layerName)
        {
            // e.g. @fid='a.1' becomes (@fid='a.1') = false.
            return "(" + _builder.GetXPath(ns, layerName) + ") = false";
        }
    }
}
