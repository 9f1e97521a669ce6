/*
 * Adapter of the Unsupported type whose open only checks that the file exists and records its
 * path. Every property returns a fixed value: the whole-world extent in WGS84, zero resolution and
 * size, and the bare file name as the cache name.
 */
using System;
using System.Globalization;
using System.IO;
using Catalog.Model;

namespace Catalog.Importer
{
    public class UnkownSourceAdapter : SourceAdapter
    {
        public UnkownSourceAdapter() : base(SpatialItemType.Unsupported)
        {
        }

        protected override void OpenCore(string path)
        {
            if (!File.Exists(path))
            {
                // The message includes the path and the Type value.
                throw new Exception(
                    string.Format(CultureInfo.InvariantCulture, "Error when try to open file {0} ({1})",
                    path, Type));
            }
            OpenedFilePath = path;
        }
    
        /// <summary>
        /// Region order is left, top, right, bottom, so this spans longitude -180 to 180 and
        /// latitude 90 to -90.
        /// </summary>
        public override Region BoundingBox => new Region(-180, 90, 180, -90);
        public override string Description => "Type";
        public override string ProjectionWellKnownText => SpatialReference.WGS84.WellKnownText;
        public override double UppX => 0;
        public override double UppY => 0;
        /// <summary>
        /// FileInfo.Name drops the directory and keeps the name and extension; it relies on the
        /// OpenedFilePath that OpenCore set.
        /// </summary>
        public override string CacheFileName => new FileInfo(OpenedFilePath).Name;
        public override bool IsMonochrome => false;
        public override long Height => 0;
        public override long Width => 0;
        protected override void Dispose(bool disposing)
        {
        }
    }
}
