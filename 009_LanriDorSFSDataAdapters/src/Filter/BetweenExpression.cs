/*
 * Expresses an inclusive range test as property <= upper and property >= lower, and hands all
 * three renderings to that composite so they stay consistent.
 */
using System.Data.Common;
using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    internal class BetweenExpression : AbstractCriterion
    {
        private string _property;
        private string _lower;
        private string _upper;

        public BetweenExpression(string property, string lower, string upper)
        {
            _property = property;
            _lower = lower;
            _upper = upper;
        }

        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            // The composite is rebuilt from the stored strings on every call; ("height", "10",
            // "20") becomes And(Le(height, 20), Ge(height, 10)), so both ends are included.
            var criterion = Restrictions.And(Restrictions.Le(_property, _upper), Restrictions.Ge(_property, _lower));
            return criterion.GetSql(dialect, tInfo, command);
        }

        public override string GetCatalogQuery()
        {
            var criterion = Restrictions.And(Restrictions.Le(_property, _upper), Restrictions.Ge(_property, _lower));
            return criterion.GetCatalogQuery();
        }

        public override string GetXPath(string ns, string layerName)
        {
            var criterion = Restrictions.And(Restrictions.Le(_property, _upper), Restrictions.Ge(_property, _lower));
            return criterion.GetXPath(ns,layerName);
        }
    }
}
