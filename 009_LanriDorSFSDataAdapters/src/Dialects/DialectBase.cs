/*
 * Builds the SQL fragments for reading and writing one spatial table, and per-database subclasses
 * fill in the abstract pieces. Each instance is bound to one TableInformation, and every builder
 * reads the table, id, geometry and attribute names from it. Identifier quoting runs through
 * SafeDbName, which SafeTableName applies to each dot-separated part and QualifiedColumnName
 * builds on, so a subclass changes quoting for all clauses by overriding that one method. Every
 * select builder in these dialects emits the same three column aliases, so the result columns keep
 * one set of names whatever the database.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;

namespace LanriDor.SFSDataAdapters.Dialects
{
    public abstract class DialectBase
    {
        /// <summary>
        /// Set once by the constructor; subclasses read it but cannot replace it.
        /// </summary>
        protected TableInformation TInfo { get; private set; }

        public DialectBase(TableInformation tInfo)
        {
            TInfo = tInfo;
        }

        /// <summary>
        /// The base class only stores this flag; MSSQLDialect reads it to switch to geography
        /// handling.
        /// </summary>
        public virtual bool ConsiderGeographyType { get; set; }

        public virtual string SelectDistinctClause()
        {
            // Selects empty strings under the three standard aliases, so no row data is read.
            return @"select distinct '' as id_BC7C8FED141B44A092D3382 , '' as Geometry_BEDF44CAAF9749A9B13, '' as bbox_E9D09F04594F4B96BEB6CFA";
        }

        public abstract string SelectIdGeometryAndBBoxClause();
        public abstract string SelectBBoxClause();

        public virtual string SelectAttributesClause()
        {
            if (TInfo.Attributes.Count == 0)
            {
                return string.Empty;
            }

            // Attribute names are XML-decoded before quoting, e.g. "my_x0020_col" becomes "my col"
            // and, for table roads, yields ,roads."my col". The leading comma lets the result be
            // appended straight after another select list, and no attributes give an empty string.
            return "," + string.Join(",", TInfo.Attributes.ConvertAll<string>(delegate (LayerAttribute a) { return QualifiedColumnName(XmlConvert.DecodeName(a.Name)); }).ToArray()); ;
        }

        public abstract string BoundingBoxClause(LayerBlock bbox);
        public abstract string ApplyLimitClause(string sql, int limit);

        public virtual string OrderByClause()
        {
            return " order by " + QualifiedColumnName(TInfo.IdColumn);
        }

        public virtual string FromClause()
        {
            return " from " + SafeTableName(TInfo.TableName);
        }

        public virtual string WhereClause(List<string> conditions)
        {
            if (conditions.Count == 0)
            {
                return string.Empty;
            }

            // Conditions are joined as given, e.g. ["a = 1", "b = 2"] gives " where a = 1 and b =
            // 2"; an empty list adds nothing.
            return " where " + string.Join((" and "), conditions.ToArray());
        }

        public virtual string QualifiedColumnName(string columnName)
        {
            // The table part goes through SafeTableName, while the column is always wrapped in
            // double quotes with inner quotes doubled, e.g. on MSSQL, table dbo.roads and column
            // id give [dbo].[roads]."id".
            return SafeTableName(TInfo.TableName) + ".\"" + columnName.Replace("\"", "\"\"") + "\"";
        }

        public virtual string SetLowerCase(string value)
        {
            return "lower(" + value + ")";
        }

        public virtual string QualifiedColumnName(string tableName, string columnName)
        {
            // Unlike the one-argument overload, the column also passes through SafeTableName, so a
            // dot inside it splits into separately quoted parts.
            return SafeTableName(tableName) + "." + SafeTableName(columnName);
        }

        protected virtual string SafeDbName(string columnName)
        {
            return columnName;
        }

        public virtual string SafeTableName(string tableName)
        {
            // Each dot-separated part is quoted on its own, e.g. MSSQL turns dbo.roads into
            // [dbo].[roads]; the base SafeDbName leaves parts unchanged.
            var parts = tableName.Split(new[] { '.' });
            var safeParts = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                safeParts[i] = SafeDbName(parts[i]);
            }

            return string.Join(".", safeParts);
        }

        public abstract string GetIsExistsQuery(LayerBlock block);

        public virtual string GetParameterPrefix()
        {
            return "@";
        }

        public abstract string ReturnInsertedIdClause();
        public abstract string GeometryConstructorName();

        public virtual object GetGeometryParameterValue(DbConnection connection, byte[] buffer)
        {
            // The base passes the WKB bytes through unchanged; OracleDialect overrides this to
            // wrap them in a BLOB.
            return buffer;
        }
    }
}
