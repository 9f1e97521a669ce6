/*
 * A bounding-box criterion that adds nothing to SQL or XPath and takes effect only in the catalog
 * query, as a bbox parameter built from the stored LayerBlock.
 */
using System;
using System.Data.Common;
using System.Globalization;
using LanriDor.SFSDataAdapters.Dialects;

namespace LanriDor.SFSDataAdapters.Filter
{
    internal class BBoxExpression : AbstractCriterion
    {
        LayerBlock _bbox; 
        private readonly string _property;

        public BBoxExpression(string property, LayerBlock bbox)
        {
            _bbox = bbox; 
            _property = property;
        }

        public override string GetSql(DialectBase dialect, TableInformation tInfo, DbCommand command)
        {
            // The box is not applied in SQL; the clause is whatever the always-true restriction
            // yields for this dialect.
            return Restrictions.True().GetSql(dialect, tInfo, command); 
        }

        public override string GetCatalogQuery()
        {
            // Only ows:BoundingBox is accepted, after trimming whitespace and leading slashes, so
            // "/ows:BoundingBox" passes; numbers are formatted invariantly, e.g.
            // "bbox=10.5,20,30,40".
            if (_property.Trim().TrimStart('/') != "ows:BoundingBox")
                throw new Exception("Error parsing BBox filter");
            return String.Format(CultureInfo.InvariantCulture, "bbox={0},{1},{2},{3}",_bbox.x1,_bbox.y1,_bbox.x2,_bbox.y2);
        }
       
        public override string GetXPath(string ns, string layerName)
        {
            return String.Empty;
        }
    }
}
