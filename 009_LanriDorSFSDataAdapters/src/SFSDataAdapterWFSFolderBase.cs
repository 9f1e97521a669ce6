using System.IO;
using System.Runtime.Caching;
using LanriDor.SFSDataAdapters.Filter;
using IxvaTo.Common.Localization;


namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// A base class for folders data adapter
    /// </summary>
    /// <seealso cref="SFSDataAdapter" />
    public abstract class SFSDataAdapterWFSFolderBase : SFSDataAdapterWFSBase
    {
        /// <summary>
        /// Path of root folder to be used
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataAdapterWFSFolderBase"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public SFSDataAdapterWFSFolderBase(string path) {
            FolderPath = path;
        }

        /// <summary>
        /// Opens a connection to the data source.
        /// </summary>
        /// <exception cref="System.IO.DirectoryNotFoundException">When base directory is initially not valid, or exception is not valid and does not exists.</exception>
        public override void OpenConnection() {
            // close active connection/command
            CloseConnection();

            //nothing else to do.... just check if directory valid at least
            if (!Directory.Exists(FolderPath)) {
                // The missing path is formatted into a localized message in the current culture.
                throw new DirectoryNotFoundException(string.Format(System.Globalization.CultureInfo.CurrentCulture, IxvaTo.Common.Localization.Localization.L._("FolderBase_DirectoryDoesNotExists"), FolderPath));
            }


        }
    }
}
