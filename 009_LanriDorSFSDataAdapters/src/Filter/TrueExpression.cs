/*
 * The criterion that restricts nothing: its SQL is "1 = 1", and its catalog and XPath texts are
 * empty, which LogicalExpression reads as an operand to drop.
 */
using System.Data.Common;
using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    public class TrueExpression : AbstractCriterion
    {
        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            return "1 = 1";
        }

        public override string GetCatalogQuery()
        {
            return string.Empty;
        }

        public override string GetXPath(string ns, string layerName)
        {
            return string.Empty;
        }
    }
}
