using System;
using System.Data;
using System.Data.Common;
using System.Text;
using OGROSR = OSGeo.OGR;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a datareader, for abstracting the logic used against the database.
    /// </summary>
    internal class SFSDataItemSQLite : SFSDataItemDatabase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataItemSQLite" /> class.
        /// </summary>
        /// <param name="item">Databaseobject with item.</param>
        public SFSDataItemSQLite(DbDataReader item)
            : base(item)
        {
        }

        /// <summary>
        /// Appends the geometry to string builder.
        /// </summary>
        /// <param name="sb">String builder.</param>
        public override void AppendGeometry(StringBuilder sb)
        {
            // Column 1 holds the geometry as WKB bytes; the geometry is parsed anew on each call.
            using (OGROSR.Geometry geometry = OGROSR.Geometry.CreateFromWkb((byte[])_item.GetValue(1)))
            {
                geometry.SetMeasured(0);
                sb.Append(geometry.ExportToGML());
            }
        }

        /// <summary>
        /// Gets the bounding box of item.
        /// NOTE: BoundingBox in 3DML system has Y-axis coordinates inverted.
        /// </summary>
        /// <returns>Item bounding box.</returns>
        public override LayerBlock GetBoundingBox()
        {
            // The WKB is parsed again here; MaxY goes before MinY so y1 is the top edge.
            using (OGROSR.Geometry geometry = OGROSR.Geometry.CreateFromWkb((byte[])_item.GetValue(1)))
            {
                using (OGROSR.Envelope envelope = new OGROSR.Envelope())
                {
                    geometry.GetEnvelope(envelope);
                    return new LayerBlock(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
                }
            }
        }
    }
}
