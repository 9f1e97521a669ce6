/*
 * Wraps caller-supplied SQL text as a filter criterion. GetSql returns it verbatim, ignoring
 * dialect, table and command, and the catalog and XPath forms are not supported.
 */
using System;

using System.Data.Common;

using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    class FreeExpression : AbstractCriterion
    {
        public string _Value { get; private set; }

        public FreeExpression(string value)
        {
            _Value = value;
        }

        public override string GetCatalogQuery()
        {
            throw new NotSupportedException();
        }

        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            // No parameters are added, and nothing is quoted or checked.
            return _Value;
        }

        public override string GetXPath(string ns, string layerName)
        {
            throw new NotSupportedException();
        }
    }
}
