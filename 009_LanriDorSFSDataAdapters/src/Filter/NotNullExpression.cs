/*
 * Tests that a property has a value. SQL is produced only when the property names a known
 * attribute; otherwise the result is "1 = 1", which restricts nothing. Catalog queries throw with
 * a localized message naming NotNull, and XPath is not supported.
 */
using System;
using System.Data.Common;
using System.Globalization;

using IxvaTo.Common.Localization;

using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    class NotNullExpression : AbstractCriterion
    {
        private string _property;

        public NotNullExpression(string property)
        {
            _property = property;
        }

        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            // Names are compared exactly, including case, and the property is written into the SQL
            // as given, e.g. name gives "name is not null".
            if (tInfo.Attributes.Exists(a => { return a.Name == _property; }))
            {
                return _property + " is not null";
            }
            else
            {
                return Restrictions.True().GetSql(dialect, tInfo, command);
            }
        }

        public override string GetCatalogQuery()
        {
            throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture,Localization.L._("Filter_OperatorNotSupportedByCatalog"), "NotNull"));
        }

        public override string GetXPath(string ns, string layerName)
        {
            throw new NotSupportedException();
        }
    }
}
