/*
 * Adapts a TerraBuilder project file for import by forwarding each metadata query to a TBPWrapper
 * that has loaded the file. OpenCore must succeed before any property is read, because every value
 * is queried from the loaded wrapper; a negative result from LoadFile becomes an exception whose
 * localized message includes the path. Width and height are derived from the extents and a single
 * units-per-pixel value.
 */
using System;
using System.Globalization;
using Catalog.Model;
using Catalog.TBImports;
using IxvaTo.Common.Localization;

namespace Catalog.Importer
{
    internal class TBPSourceAdapter : SourceAdapter
    {
        private readonly TBPWrapper _tbpWrapper = new();

        public TBPSourceAdapter() : base(SpatialItemType.TerraBuilderProject)
        {
            
        }

        protected override void CloseCore()
        {
            _tbpWrapper.Close();
        }

        protected override void OpenCore(string path)
        {
            if (_tbpWrapper.LoadFile(path) < 0)
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, Localization.L._("TBPAdapter_Error"),
                    path));
            }
        }

        /// <summary>
        /// Region takes left, top, right, bottom, so max Y is passed as the top edge and min Y as
        /// the bottom edge.
        /// </summary>
        public override Region BoundingBox => new(_tbpWrapper.GetMinX(),
            _tbpWrapper.GetMaxY(),
            _tbpWrapper.GetMaxX(),
            _tbpWrapper.GetMinY());

        public override string Description => _tbpWrapper.GetDescription();
        public override string ProjectionWellKnownText => _tbpWrapper.GetProjectionWkt();
        /// <summary>
        /// The project reports one resolution value, so UppX and UppY return the same number.
        /// </summary>
        public override double UppX => _tbpWrapper.GetUPP();
        public override double UppY => _tbpWrapper.GetUPP();
        public override string CacheFileName => _tbpWrapper.GetMptName();
        public override bool IsMonochrome => false;

        /// <summary>
        /// Extent divided by UPP, truncated toward zero: maxY 1000, minY 0 and UPP 2.5 give 400
        /// rows; Width uses the X extent in the same way.
        /// </summary>
        public override long Height => (long)((_tbpWrapper.GetMaxY() -_tbpWrapper.GetMinY()) / 
                                              _tbpWrapper.GetUPP());
 
        public override long Width => (long)((_tbpWrapper.GetMaxX()- _tbpWrapper.GetMinX()) /
                                             _tbpWrapper.GetUPP());

        protected override void Dispose(bool disposing)
        {
            _tbpWrapper?.Dispose();
        }
    }
}
