using System;

namespace Catalog.Model
{
    /// <summary>
    /// An uploaded file: where it is stored, its size, who uploaded it and the layer it became.
    /// </summary>
    [Serializable]
    public class FileRepository : Entity
    {
        public virtual SpatialItem CatalogItem { get; set; }

        public virtual CatalogUser UserUploaded { get; set; }

        /// <summary>
        /// The full path of the stored file.
        /// </summary>
        public virtual string FullPath { get; set; }

        public virtual string FileName { get; set; }

        /// <summary>
        /// The path relative to the upload folder.
        /// </summary>
        public virtual string RelativePath { get; set; }

        public virtual long FileSize { get; set; }

        /// <summary>
        /// True once the whole file has been received.
        /// </summary>
        public virtual bool IsComplete { get; set; }

        public virtual DateTime CreatedAt { get; set; }

        public virtual DateTime ModifiedAt { get; set; }

        /// <summary>
        /// The hash the uploader gave for the file's content.
        /// </summary>
        public virtual string FileHash { get; set; }

        /// <summary>
        /// The modification time of the file on the uploader's side.
        /// </summary>
        public virtual DateTime FileModifiedAt { get; set; }
    }
}
