/*
 * Produces SQL for SQLite with spatial functions. Geometries and envelopes are returned as WKB
 * through ST_AsBinary rather than as GML, and box filters go through an index table named
 * idx_<table>_<geometry column>. Identifiers are wrapped in double quotes, and the new id is read
 * with last_insert_rowid.
 */
using System.Globalization;

namespace LanriDor.SFSDataAdapters.Dialects
{
    public class SQLiteDialect : DialectBase
    {
        public SQLiteDialect(TableInformation tInfo) : base(tInfo)
        {
        }

        public override string SelectIdGeometryAndBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "select {0} as id_BC7C8FED141B44A092D3382, ST_AsBinary({1}) as Geometry_BEDF44CAAF9749A9B13, ST_AsBinary(SetSRID(Envelope({1}),{2})) as bbox_E9D09F04594F4B96BEB6CFA",
                QualifiedColumnName(TInfo.IdColumn), QualifiedColumnName(TInfo.GeomColumn), TInfo.Srid);
        }

        public override string SelectBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "select '' as id_BC7C8FED141B44A092D3382, '' as Geometry_BEDF44CAAF9749A9B13, ST_AsBinary(SetSRID(Envelope({0}),{1})) as bbox_E9D09F04594F4B96BEB6CFA",
                QualifiedColumnName(TInfo.GeomColumn), TInfo.Srid);
        }

        public override string BoundingBoxClause(LayerBlock bbox)
        {
            // Keeps rows whose index box overlaps the query box, reading y1 as the upper edge and
            // y2 as the lower one, e.g. x1=0, y1=10, x2=5, y2=2 test xmin <= 5 AND xmax >= 0 AND
            // ymin <= 10 AND ymax >= 2.
            return string.Format(CultureInfo.InvariantCulture,
                "ROWID in (SELECT pkid FROM \"idx_{4}_{5}\" WHERE xmin <= {2} AND xmax >= {0} AND ymin <= {1} AND ymax >= {3})",
                bbox.x1, bbox.y1, bbox.x2, bbox.y2, TInfo.TableName, TInfo.GeomColumn);
        }

        public override string ApplyLimitClause(string sql, int limit)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} limit {1}", sql, limit);
        }

        public override string GetIsExistsQuery(LayerBlock block)
        {
            return string.Format(CultureInfo.InvariantCulture, 
                "select count({2}) from (select * from {0} where {1} limit 1) tmpTbl",
                SafeTableName(TInfo.TableName), BoundingBoxClause(block), SafeDbName(TInfo.IdColumn));
        }

        public override string ReturnInsertedIdClause()
        {
            // Adds a second statement after the insert, which returns the rowid of the last row
            // inserted on this connection.
            return string.Format(CultureInfo.InvariantCulture, "; select last_insert_rowid();", TInfo.IdColumn);
        }

        public override string GeometryConstructorName()
        {
            return "GeomFromWKB";
        }

        protected override string SafeDbName(string columnName)
        {
            return "\"" + columnName + "\"";
        }
    }
}
