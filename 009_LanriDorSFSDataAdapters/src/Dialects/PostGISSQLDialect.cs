/*
 * Produces PostGIS SQL: GML version 2 output through ST_AsGML, bounding boxes from ST_box2d with
 * the table SRID set, and box filters through the && bounding-box overlap operator. Identifiers
 * are double-quoted with inner quotes doubled, and a schema-qualified table name is split only at
 * its first dot. PostGIS2SQLDialect reuses these strings and rewrites function names in them.
 */
using System;

using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LanriDor.SFSDataAdapters.Dialects
{
    public class PostGISSQLDialect : DialectBase
    {
        public PostGISSQLDialect(TableInformation tInfo) : base(tInfo)
        {
        }

        public override string SelectIdGeometryAndBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "select {0} as id_BC7C8FED141B44A092D3382, ST_AsGML(2,{1}) as Geometry_BEDF44CAAF9749A9B13, ST_AsGML(2,SetSRID(ST_box2d({1}),{2})) as bbox_E9D09F04594F4B96BEB6CFA",
                QualifiedColumnName(TInfo.IdColumn), QualifiedColumnName(TInfo.GeomColumn), TInfo.Srid);
        }

        public override string SelectBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "select '' as id_BC7C8FED141B44A092D3382, '' as Geometry_BEDF44CAAF9749A9B13, ST_AsGML(2,SetSRID(ST_box2d({0}),{1})) as bbox_E9D09F04594F4B96BEB6CFA",
                QualifiedColumnName(TInfo.GeomColumn), TInfo.Srid);
        }

        public override string BoundingBoxClause(LayerBlock bbox)
        {
            // The corners are written as x1 y2 and x2 y1, e.g. x1=1, y1=4, x2=3, y2=2 give BOX(1
            // 2,3 4).
            return string.Format(CultureInfo.InvariantCulture,
                "{4} && SetSRID('BOX({0} {3},{2} {1})'::box2d,{5})",
                bbox.x1, bbox.y1, bbox.x2, bbox.y2,
                QualifiedColumnName(TInfo.GeomColumn), TInfo.Srid);
        }

        public override string ApplyLimitClause(string sql, int limit)
        {
            // limit is appended at the end, so it applies after any order by already in sql.
            return string.Format(CultureInfo.InvariantCulture, "{0} limit {1}", sql, limit);
        }

        protected override string SafeDbName(string columnName)
        {
            return "\"" + columnName.Replace("\"", "\"\"") + "\"";
        }

        public override string GetIsExistsQuery(LayerBlock block)
        {
            // The limit 1 subquery makes the count 0 or 1, and the id column is left unqualified
            // because the rows come from the tmpTbl alias.
            return string.Format(CultureInfo.InvariantCulture, 
                "select count({2}) from (select * from {0} where {1} limit 1) tmpTbl",
                SafeTableName(TInfo.TableName), BoundingBoxClause(block), SafeDbName(TInfo.IdColumn));
        }

        public override string ReturnInsertedIdClause()
        {
            // returning makes the insert statement itself yield the new id.
            return string.Format(CultureInfo.InvariantCulture, " returning {0}", SafeDbName(TInfo.IdColumn));
        }

        public override string GeometryConstructorName()
        {
            return "ST_GeomFromWKB";
        }

        public override string SafeTableName(string tableName)
        {
            // Only the first dot separates schema and table, e.g. s.t.x gives "s"."t.x", whereas
            // the base split would give three quoted parts.
            var match = Regex.Match(tableName, @"^([^\.]+)\.(.+)$");
            if (match.Success)
            {
                var schemaName = SafeDbName(match.Groups[1].Value);
                var fixedTableName = SafeDbName(match.Groups[2].Value);
                return schemaName + "." + fixedTableName;
            }
            return base.SafeTableName(tableName);
        }
    }
}
