/*
 * Base adapter for a spatial import source whose virtual properties return empty defaults (null,
 * zero, empty string, Guid.Empty) until a subclass overrides them. BuildPreview throws unless
 * overridden. Open stores the publish flag and path and then calls OpenCore, while Close clears
 * the path and calls CloseCore.
 */
using System;
using System.Drawing;
using Region = Catalog.Model.Region;
using Catalog.Model;

namespace Catalog.Importer
{
    public class SourceAdapter : IDisposable
    {
        public string OpenedFilePath { get; set; }

        /// <summary>
        /// Set only by the constructor, so a subclass picks its kind there; the default is
        /// Unsupported.
        /// </summary>
        public virtual SpatialItemType Type { get; private set; }

        public virtual Region BoundingBox => null;
        public virtual string Description => string.Empty;
        public virtual string TagsString => string.Empty;
        public virtual string ProjectionWellKnownText => null;
        public virtual double UppX => 0;
        public virtual double UppY => 0;
        public virtual bool IsMonochrome => false;
        public virtual long Width => 0;
        public virtual long Height => 0;
        public virtual Region LatLonAreaOfInterestBoundingBox => null;
        public virtual Guid GuidId => Guid.Empty;
        public virtual string CacheFileName => null;

        /// <summary>
        /// Open assigns this before calling OpenCore, so a subclass's open logic can read it.
        /// </summary>
        protected virtual bool ForPublish { get; set; }

        public virtual Image BuildPreview()
        {
            throw new NotSupportedException();
        }

        public SourceAdapter(SpatialItemType type = SpatialItemType.Unsupported)
        {
            Type = type;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is ignored; CloseCore runs either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CloseCore();
        }
        #endregion

        public virtual void Open(string path, bool forPublish = false)
        {
            ForPublish = forPublish;
            // Assigned before OpenCore, so the path stays recorded even if OpenCore throws.
            OpenedFilePath = path;
            OpenCore(path);
        }

        protected virtual void OpenCore(string path)
        {
        }

        public virtual void Close()
        {
            // Dispose skips this step, so a disposed adapter keeps its last path.
            OpenedFilePath = string.Empty;
            CloseCore();
        }

        protected virtual void CloseCore()
        {
        }

    }
}
