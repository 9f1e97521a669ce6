/*
 * Produces SQL Server spatial SQL using the geometry type's methods: GML output through AsGml,
 * envelopes through STEnvelope, and bounding-box filters through STIntersects. Identifiers are
 * bracket-quoted through SafeDbName. Two switches change the output: ConsiderGeographyType treats
 * the geometry column as geography, and UseMakeValid, off by default, applies MakeValid to stored
 * shapes before the intersection test.
 */
using System;

using System.Globalization;

namespace LanriDor.SFSDataAdapters.Dialects
{
    public class MSSQLDialect : DialectBase
    {
        public bool UseMakeValid { get; set; }

        public MSSQLDialect(TableInformation tInfo) : base(tInfo)
        {
            UseMakeValid = false;
        }

        public override string SelectIdGeometryAndBBoxClause()
        {
            var clippedBox = string.Format(CultureInfo.InvariantCulture, "({0}).STEnvelope().AsGml() as bbox_E9D09F04594F4B96BEB6CFA", QualifiedColumnName(TInfo.GeomColumn));
            if (ConsiderGeographyType)
            {
                // STEnvelope is a geometry method, so a geography value is converted to WKT and
                // re-parsed as geometry with SRID 4326 before its envelope is taken.
                clippedBox = string.Format(CultureInfo.InvariantCulture, "geometry::STGeomFromText(({0}).STAsText(),4326).STEnvelope().AsGml() as bbox_E9D09F04594F4B96BEB6CFA", QualifiedColumnName(TInfo.GeomColumn));
            }
            return string.Format(CultureInfo.InvariantCulture,"select {0} as id_BC7C8FED141B44A092D3382, ({1}).AsGml() as Geometry_BEDF44CAAF9749A9B13, ", QualifiedColumnName(TInfo.IdColumn), QualifiedColumnName(TInfo.GeomColumn)) + clippedBox;
        }

        public override string SelectBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,"select '' as id_BC7C8FED141B44A092D3382, '' as Geometry_BEDF44CAAF9749A9B13, ({0}).STEnvelope().AsGml() as bbox_E9D09F04594F4B96BEB6CFA", QualifiedColumnName(TInfo.GeomColumn));
        }

        public override string BoundingBoxClause(LayerBlock bbox)
        {
            // Empty unless UseMakeValid is set, so the default clause tests the stored shape as it
            // is.
            var make_valid = UseMakeValid ? ".MakeValid()" : string.Empty;
            if (!ConsiderGeographyType)
            {
                // The box becomes a closed five-point ring in the table's SRID, e.g. x1=0, y1=0,
                // x2=10, y2=5 give POLYGON((0 0,0 5,10 5,10 0,0 0 )).
                return string.Format(CultureInfo.InvariantCulture,
                    "({4}){6}.STIntersects(geometry::STGeomFromText('POLYGON(({0} {1},{0} {3},{2} {3},{2} {1},{0} {1} ))',{5})) = 1", 
                    bbox.x1, bbox.y1, bbox.x2, bbox.y2,
                    QualifiedColumnName(TInfo.GeomColumn),
                    TInfo.Srid, make_valid);
            }
            // For geography the box coordinates are passed to the format but do not appear in the
            // text; the test is against the full globe instead of the requested box.
            return string.Format(CultureInfo.InvariantCulture,
                "({4}){6}.STIntersects(geography::STGeomFromText('FULLGLOBE',{5})) = 1", 
                bbox.x1, bbox.y1, bbox.x2, bbox.y2,
                QualifiedColumnName(TInfo.GeomColumn),
                TInfo.Srid, make_valid);
        }

        public override string ApplyLimitClause(string sql, int limit)
        {
            // Relies on sql starting with "select", because the top clause goes right after those
            // six characters, e.g. "select a from t" with 10 becomes "select top 10  a from t".
            return sql.Insert("select".Length, string.Format(CultureInfo.InvariantCulture, " top {0} ", limit));
        }

        protected override string SafeDbName(string columnName)
        {
            return "[" + columnName.Replace("]", "]]") + "]";
        }

        public override string GetIsExistsQuery(LayerBlock block)
        {
            // The inner top 1 makes the count 0 or 1, and the FORCESEEK hint asks SQL Server to
            // use an index seek for the box test.
            return string.Format(CultureInfo.InvariantCulture, 
                "select count(*) from (Select top 1 {2} FROM {0} (FORCESEEK) where {1}) tmpTbl",
                SafeTableName(TInfo.TableName), BoundingBoxClause(block), QualifiedColumnName(TInfo.IdColumn));
        }

        public override string ReturnInsertedIdClause()
        {
            // Appended after the insert so the command also returns the identity value generated
            // in the same scope.
            return " select scope_identity()";
        }

        public override string GeometryConstructorName()
        {
            return "geometry::STGeomFromWKB";
        }
    }
}
