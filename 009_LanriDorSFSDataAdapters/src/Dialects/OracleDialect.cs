/*
 * Produces Oracle Spatial SQL: GML output through SDO_UTIL.TO_GMLGEOMETRY, bounding rectangles
 * through SDO_GEOM.SDO_MBR, and box filters through SDO_RELATE with an ANYINTERACT mask. The MBR
 * calls read the tolerance metadata in all_sdo_geom_metadata.diminfo, so either select clause has
 * to be paired with FromClause, which joins that view. Lat/lon boxes are clamped before use,
 * parameters take a colon prefix, and geometry parameters are sent as BLOBs holding WKB.
 */
using System;

using System.Globalization;
using System.Data.Common;

using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OSGeo.OGR;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters.Dialects
{
    public class OracleDialect : DialectBase
    {
        public OracleDialect(TableInformation tInfo) : base(tInfo)
        {
        }

        public override string SelectIdGeometryAndBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "select {0} as id_BC7C8FED141B44A092D3382, SDO_UTIL.TO_GMLGEOMETRY({1}) as Geometry_BEDF44CAAF9749A9B13,SDO_UTIL.TO_GMLGEOMETRY(SDO_GEOM.SDO_MBR({1},all_sdo_geom_metadata.diminfo)) as bbox_E9D09F04594F4B96BEB6CFA",
                QualifiedColumnName(TInfo.IdColumn), QualifiedColumnName(TInfo.GeomColumn));
        }

        public override string SelectBBoxClause()
        {
            return string.Format(CultureInfo.InvariantCulture,"select '' as id_BC7C8FED141B44A092D3382, '' as Geometry_BEDF44CAAF9749A9B13, SDO_UTIL.TO_GMLGEOMETRY(SDO_GEOM.SDO_MBR({0},all_sdo_geom_metadata.diminfo)) as bbox_E9D09F04594F4B96BEB6CFA", QualifiedColumnName(TInfo.GeomColumn));
        }

        public override string BoundingBoxClause(LayerBlock bbox)
        {
            // Clamps a lat/lon box just inside the valid degree range; other boxes pass through,
            // and null stays null.
            bbox = SanitizeBlock(bbox);
            // Element info (1,1003,3) describes an optimized rectangle given by its lower-left and
            // upper-right corners, hence the Min and Max, e.g. x1=10 and x2=2 put 2 first and 10
            // third.
            return string.Format(CultureInfo.InvariantCulture,
                "SDO_RELATE({4}, mdsys.sdo_geometry(2003, {5}, NULL, mdsys.sdo_elem_info_array(1,1003,3), mdsys.sdo_ordinate_array({0}, {1}, {2}, {3})), 'MASK=ANYINTERACT')='TRUE' ",
                Math.Min(bbox.x1, bbox.x2), Math.Min(bbox.y1, bbox.y2), Math.Max(bbox.x1, bbox.x2), Math.Max(bbox.y1, bbox.y2),
                QualifiedColumnName(TInfo.GeomColumn), TInfo.Srid);
        }

        public override string FromClause()
        {
            // The metadata view is matched by OWNER.TABLE_NAME against the raw table name, so
            // TableName must be written in that owner-qualified form, with the same case, for any
            // row to join.
            return string.Format(CultureInfo.InvariantCulture,
                " from {0} inner join all_sdo_geom_metadata on all_sdo_geom_metadata.OWNER||'.'||all_sdo_geom_metadata.table_name = '{1}'",
                SafeTableName(TInfo.TableName), TInfo.TableName);
        }

        public override string ApplyLimitClause(string sql, int limit)
        {
            // The wrapping keeps rownum from being applied before any order by in the inner query,
            // e.g. limit 5 gives select * from (...) where rownum <= 5.
            return string.Format(CultureInfo.InvariantCulture, "select * from ({0}) where rownum <= {1}", sql, limit);
        }

        private LayerBlock SanitizeBlock(LayerBlock block)
        {
            if (block == null)
            {
                return null;
            }

            if (!block.IsLatLon)
            {
                return block;
            }

            // x1 and y2 get a lower bound, and y1 and x2 an upper bound, e.g. x1=-200, y1=95,
            // x2=200, y2=-95 become -179.999999, 89.999999, 179.999999, -89.999999.
            return new LayerBlock(
                Math.Max(block.x1, -179.999999),
                Math.Min(block.y1, 89.999999), 
                Math.Min(block.x2, 179.999999), 
                Math.Max(block.y2, -89.999999), 
                block.IsLatLon
                );
        }

        public override string GetIsExistsQuery(LayerBlock block)
        {
            return string.Format(CultureInfo.InvariantCulture, 
                "select count({2}) from {0} where {1} and rownum = 1", 
                SafeTableName(TInfo.TableName), BoundingBoxClause(block), QualifiedColumnName(TInfo.GeomColumn));
        }

        public override string GetParameterPrefix()
        {
            return ":";
        }

        public override string ReturnInsertedIdClause()
        {
            // The command must bind an output parameter named insertedId to receive the new id.
            return $" returning {QualifiedColumnName(TInfo.IdColumn)} into :insertedId";
        }

        public override string GeometryConstructorName()
        {
            return "SDO_GEOMETRY";
        }

        public override object GetGeometryParameterValue(DbConnection connection, byte[] buffer)
        {
            // The WKB is parsed with OGR only to check its coordinate dimension, and
            // three-dimensional shapes are rejected with a localized message.
            using (Geometry geometry = Geometry.CreateFromWkb(buffer))
            {
                if (geometry.GetCoordinateDimension() == 3)
                {
                    throw new Exception(Localization.L._("OracleDialect_3DNotSupported"));
                }
            }

            // The BLOB is created on the given connection cast to OracleConnection and filled with
            // the whole WKB buffer.
            OracleBlob blob = new OracleBlob(connection as OracleConnection);
            blob.Append(buffer, 0, buffer.Length);
            return blob;
        }

        protected override string SafeDbName(string columnName)
        {
            return "\"" + columnName.Replace("\"", "\"\"") + "\"";
        }
    }
}
