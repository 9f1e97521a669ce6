/*
 * Plain data holders with auto-properties and no behavior: an upload capability flag, file
 * records, storage figures, per-layer permissions and catalog identifiers. FileData carries the
 * same three identifier fields that CatalogIdDetails groups (CatalogId, CatalogIdOut,
 * DataFolderId). FileData can also nest further FileData records through RelativeItems.
 * StorageStatus bundles three StorageItem values.
 */
using System;
using System.Collections.Generic;


namespace LanriDor.Web.Internal.SGUploadProvider
{
    public class SGUploadCapabilities
    {
        public bool IsZipMultiPartsAllowed { get; set; }

    }
    public class FileData
    {
        public string FileName { get; set; }
        public string RelativePath { get; set; }
        public long CurrentSize { get; set; }
        public long OriginalSize { get; set; }
        public string FileHash { get; set; }
        public long CatalogId { get; set; }
        public string CatalogIdOut { get; set; }
        public string Owner { get; set; }
        public int ReadPermission { get; set; }
        public int WritePermission { get; set; }
        public string LayerType { get; set; }
        /// <summary>
        /// Holds records of the same type, so file entries can form a tree; it stays null until a
        /// caller assigns a list.
        /// </summary>
        public List<FileData> RelativeItems { get; set; }
        public string LayerName { get; set; }
        public Int64 DataFolderId { get; set; }
        public bool ExtractZipInProgress { get; set; }
    }

    public class StorageStatus
    {
        public StorageItem UserStorage { get; set; }
        public StorageItem GroupStorage { get; set; }
        public StorageItem SiteStorage { get; set; }
    }

    public class StorageItem
    {
        public bool IsLimited { get; set; }
        public double StorageLimit { get; set; }
        /// <summary>
        /// Each numeric amount has a string description beside it; the class neither computes the
        /// descriptions nor keeps them in step with the numbers.
        /// </summary>
        public string StorageLimitDescription { get; set; }
        public double CurrentStorage { get; set;}
        public string CurrentStorageDescription { get; set; }
        public double RemainingStorage { get; set; }
        public string RemainingStorageDescription { get; set; }
        public double RemainingStoragePercentage { get; set; }
    }

    public class UserPermissionsForLayer
    {
        public bool LayerExists { get; set; }
        public Int64 LayerId { get; set; }
        public string LayerDescription { get; set; }
        public int ReadPermission { get; set; }
        /// <summary>
        /// The int permission and its bool counterpart are independent properties; nothing here
        /// derives one from the other.
        /// </summary>
        public bool ReadAllowed { get; set; }
        public int WritePermission { get; set; }
        public bool WriteAllowed { get; set; }
    }

    public class CatalogIdDetails
    {
        public Int64 CatalogId { get; set; }
        public string CatalogIdOut { get; set; }
        public Int64 DataFolderId { get; set; }
    }
}
