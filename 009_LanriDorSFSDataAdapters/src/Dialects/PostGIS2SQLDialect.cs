/*
 * Adapts the PostGIS dialect to other function names by rewriting the base SQL text: box2d
 * replaces ST_box2d, and ST_SetSRID replaces SetSRID.
 */
using System;


namespace LanriDor.SFSDataAdapters.Dialects
{
    public class PostGIS2SQLDialect : PostGISSQLDialect
    {
        public PostGIS2SQLDialect(TableInformation tInfo) : base(tInfo)
        {
        }

        public override string SelectIdGeometryAndBBoxClause()
        {
            // e.g. ST_AsGML(2,SetSRID(ST_box2d(g),4326)) becomes
            // ST_AsGML(2,ST_SetSRID(box2d(g),4326)).
            return base.SelectIdGeometryAndBBoxClause().Replace("ST_box2d(", "box2d(").Replace("SetSRID(","ST_SetSRID(");
        }

        public override string SelectBBoxClause()
        {
            return base.SelectBBoxClause().Replace("ST_box2d(", "box2d(").Replace("SetSRID(", "ST_SetSRID(");
        }

        public override string BoundingBoxClause(LayerBlock bbox)
        {
            return base.BoundingBoxClause(bbox).Replace("ST_box2d(", "box2d(").Replace("SetSRID(", "ST_SetSRID(");
        }
    }
}
