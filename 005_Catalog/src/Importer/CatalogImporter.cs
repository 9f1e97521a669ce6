/*
 * Builds an import adapter for the configured data source and uses it either to scan for spatial
 * items or to test the connection, choosing the adapter class from DataSource.DataSourceType on
 * every call. Scan stamps each returned item with its base hash before handing the list back. The
 * class also holds the import settings, a cancel flag and a set of events that report files and
 * directories as imported, skipped or failed. In this code each event is raised only through its
 * matching private On helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Catalog.Model;
using Catalog.Adapter;
using IxvaTo.Common;
using System.Threading;
namespace Catalog.Importer
{
    internal class CatalogImporter
    {
        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does not
        /// throw a null reference.
        /// </summary>
        public event EventHandler<ImporterEventArgs<SpatialItem>> FileImported = delegate { };
        public event EventHandler<ImporterEventArgs<SkipReason>> FileSkipped = delegate { };
        public event EventHandler<ImporterEventArgs<SkipReason>> DirectorySkipped = delegate { };
        public event EventHandler<DirectoryImportedEventArgs> DirectoryImported = delegate { };
        public event EventHandler<ImporterEventArgs> DirectoryImporting = delegate { };
        public event EventHandler<ImporterEventArgs<bool>> Timeout = delegate { };
        public event EventHandler<ImporterEventArgs<Exception>> Error = delegate { };

        private CatalogContext CurrentContext
        {
            get;
            set;
        }
        private IList<CustomField> CustomFields
        {
            get;
            set;
        }
        private bool CancelRequested
        {
            get;
            set;
        }
        /// <summary>
        /// InvalidDirectoryForImport and GuessItemType both dereference this, so it must be
        /// assigned before either one runs.
        /// </summary>
        private CatalogImportParameters ImportParameters
        {
            get;
            set;
        }

        public CatalogImporter(CatalogContext context)
        {
            CurrentContext = context;
        }

        /// <summary>
        /// Scan the data source for items to import
        /// </summary>
        /// <param name="importParameters"></param>
        /// <param name="outputMessageManager"></param>
        /// <returns></returns>
        public List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
        {
            ICatalogAdapter catalogAdapter = null;

            // The ifs are tested in turn, and the compared values differ, so at most one of them
            // assigns the adapter.
            if (importParameters.DataSource.DataSourceType == CatalogDataSourceType.SG_Scanner)
                catalogAdapter = new SGScannerAdapter();

            if (importParameters.DataSource.DataSourceType == CatalogDataSourceType.SG_Upload)
                catalogAdapter = new SGUploadAdapter();

            if (importParameters.DataSource.DataSourceType == CatalogDataSourceType.SqlServer)
                catalogAdapter = new SqlServerAdapter();

            if (importParameters.DataSource.DataSourceType == CatalogDataSourceType.OracleSpatialDatabase)
                catalogAdapter = new OracleSpatialAdapter();

            if (importParameters.DataSource.DataSourceType == CatalogDataSourceType.PostgreSqlSpatialDatabase)
                catalogAdapter = new PostgreSQLAdapter();

            if (importParameters.DataSource.DataSourceType == CatalogDataSourceType.OSM)
                catalogAdapter = new OSMAdapter();

            // The adapter performs the scan itself; the importer only adds hashing afterwards.
            var list = catalogAdapter.Scan(importParameters, outputMessageManager);

            // A null list goes straight back to the caller without any hashing.
            if (list != null)
            {
                // Overwrites any BaseHash the adapter set with the item's own CalcBaseHash result.
                foreach (var item in list)
                    item.BaseHash = item.CalcBaseHash();
            }
            return list;
        }

        /// <summary>
        /// Uses the same type-to-adapter mapping as Scan, but a type outside the six cases throws
        /// before any adapter exists. The result is the adapter's own CheckConnection answer.
        /// </summary>
        public bool CheckConnection(CatalogImportParameters importParameters)
        {
            ICatalogAdapter catalogAdapter = null;

            switch (importParameters.DataSource.DataSourceType)
            {
                case CatalogDataSourceType.SG_Scanner:
                    catalogAdapter = new SGScannerAdapter();
                    break;
                case CatalogDataSourceType.SG_Upload:
                    catalogAdapter = new SGUploadAdapter();
                    break;
                case CatalogDataSourceType.SqlServer:
                    catalogAdapter = new SqlServerAdapter();
                    break;
                case CatalogDataSourceType.OracleSpatialDatabase:
                    catalogAdapter = new OracleSpatialAdapter();
                    break;
                case CatalogDataSourceType.PostgreSqlSpatialDatabase:
                    catalogAdapter = new PostgreSQLAdapter();
                    break;
                case CatalogDataSourceType.OSM:
                    catalogAdapter = new OSMAdapter();
                    break;
                default:
                    throw new Exception("unhandled server type");
            }

            return catalogAdapter.CheckConnection(importParameters);
        }

        /// <summary>
        /// Returns true when the directory must not be imported. A missing path returns true and
        /// raises no event. A non-root directory marked System returns true and raises
        /// DirectorySkipped with SystemDirectory, but only while SkipSystemFilesAndDirectories is
        /// on. A volume root returns false even when it is marked System.
        /// </summary>
        private bool InvalidDirectoryForImport(string directory)
        {
            var info = new DirectoryInfo(directory);

            if (!info.Exists)
                return true;

            // ignore system directories if need
            if (info.Root.FullName != info.FullName)
            {
                var result = (ImportParameters.SkipSystemFilesAndDirectories && (info.Attributes & FileAttributes.System) == FileAttributes.System);
                if (result)
                    OnDirectorySkipped(directory, SkipReason.SystemDirectory);
                return result;
            }

            return false;
        }

        /// <summary>
        /// If every adapter reports the same type as the first, that type wins. Otherwise a
        /// monochrome source gets ForceType and any other source gets Imagery. Example: PointCloud
        /// plus Imagery with isMonochrome false gives Imagery. The list needs at least one entry,
        /// because TrueForAll is true on an empty list and index 0 is then read.
        /// </summary>
        private SpatialItemType GuessItemType(List<SourceAdapterDefinition> avaliableAdapters, bool isMonochrome)
        {
            if (avaliableAdapters.TrueForAll(adapter => adapter.Type == avaliableAdapters[0].Type))
                return avaliableAdapters[0].Type;
            return isMonochrome ? ImportParameters.ForceType : SpatialItemType.Imagery;
        }

        /// <summary>
        /// Only records the request; it does not interrupt a Scan or CheckConnection that is
        /// already running.
        /// </summary>
        public void Cancel()
        {
            CancelRequested = true;
        }

        private void OnError(string path, Exception ex)
        {
            Error(this, new ImporterEventArgs<Exception>(path, ex));
        }

        private void OnFileSkipped(string path, SkipReason reason)
        {
            FileSkipped(this, new ImporterEventArgs<SkipReason>(path, reason));
        }

        private void OnDirectorySkipped(string path, SkipReason reason)
        {
            DirectorySkipped(this, new ImporterEventArgs<SkipReason>(path, reason));
        }

        private void OnFileImport(string path, SpatialItem item)
        {
            FileImported(this, new ImporterEventArgs<SpatialItem>(path, item));
        }

        private void OnDirectoryImporting(string path)
        {
            DirectoryImporting(this, new ImporterEventArgs(path));
        }

        private void OnDirectoryImported(string path, int succeded, int failed)
        {
            DirectoryImported(this, new DirectoryImportedEventArgs(path, succeded, failed));
        }

        /// <summary>
        /// Raises Timeout with Data preset to true and returns Data after every handler has run.
        /// With no subscriber, the empty delegate leaves the answer true.
        /// </summary>
        private bool OnTimeout(string path)
        {
            var args = new ImporterEventArgs<bool>(path, true);
            Timeout(this, args);
            return args.Data;
        }
    }

    /// <summary>
    /// Catalog Import Parameters
    /// </summary>
    public class CatalogImportParameters
    {
        /// <summary>
        /// Starts the collections as empty lists, so they can be enumerated without null checks. It
        /// also copies the skip-system flag from CatalogSettings once, so a later change to that
        /// setting does not reach an existing instance.
        /// </summary>
        public CatalogImportParameters()
        {
            RelativePathes = new List<string>();
            ForceType = SpatialItemType.UnknownRaster;
            RasterFileSizeLimit = 0;
            Adapters = new List<SourceAdapterDefinition>();
            SkipSystemFilesAndDirectories = CatalogSettings.SkipSystemFilesAndDirectories;
        }
        public IEnumerable<string> RelativePathes { get; set; }
        public SpatialItemType ForceType { get; set; }
        public decimal RasterFileSizeLimit { get; set; }
        public IEnumerable<SourceAdapterDefinition> Adapters { get; set; }
        public bool SkipSystemFilesAndDirectories { get; set; }

        /// <summary>
        /// The constructor does not set this, yet Scan and CheckConnection read
        /// DataSource.DataSourceType, so it must be assigned before either call.
        /// </summary>
        public CatalogDataSource DataSource { get; set; }
        public CatalogUser UserItem { get; set; }
        public ImportDefaultParams DefaultParams { get; set; }
        public string Session { get; set; }
        public string SpecificLayer { get; set; }
        public bool GuiMode { get; set; }
        public SpatialItemType? FileType { get; set; }
        public bool ScanSubFolders { get; set; }
        public List<SpatialItem> DeletedItems { get; set; }
    }
}
