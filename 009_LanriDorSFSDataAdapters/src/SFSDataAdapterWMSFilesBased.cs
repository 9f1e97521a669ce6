using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using LanriDor.SFSDataAdapters.Dialects;
using LanriDor.SFSDataAdapters.Filter;
using IxvaTo.Common.Localization;
using OSGeo.OGR;


namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Data adapter for reading data from a disk. Implements only WMS.
    /// </summary>
    [DataAdapter]
    [LocalizedName("WMS File based")]
    public class SFSDataAdapterWMSFilesBased : SFSDataAdapter, IWMSDataProvider, IDisposable, IWMTSDataProvider
    {
        /// <summary>
        /// Base folder of the file-based WMS adapter.
        /// </summary>
        private string _baseFolder;


        /// <summary>
        /// Initializes static members of the <see cref="SFSDataAdapterWMSFilesBased"/> class.
        /// </summary>
        static SFSDataAdapterWMSFilesBased()
        {
            // Runs once per type, before any instance can call into GDAL.
            NativeHelper.RegisterNativeDirectory();
            NativeHelper.RegisterGDAL();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataAdapterWMSFilesBased"/> class.
        /// </summary>
        /// <param name="Path">The path.</param>
        public SFSDataAdapterWMSFilesBased([LocalizedName("Path")] string Path)
        {
            _baseFolder = Path;

        }

        #region SFSDataAdapter Members


        /// <summary>
        /// Retrieves the geographic bounding box of data the WMS provides.
        /// </summary>
        /// <returns>
        /// A Layerblock describing the geographic bounding box of the WMS.
        /// </returns>
        /// <remarks>
        /// </remarks>
        public override LayerBlock GetBoundingBox()
        {
            // Always reports the whole world in lat/lon, whatever the folder contains.
            return new LayerBlock(-180, 90, 180, -90, true);
        }

        /// <summary>
        /// Retrieves spatial reference system bounding box of data the WMS provides.
        /// </summary>
        /// <returns>
        /// A Layerblock describing the spatial reference bounding box of the WMS.
        /// </returns>
        /// <remarks>
        /// </remarks>
        public override LayerBlock GetLatLonBoundingBox()
        {
            return new LayerBlock(-180, 90, 180, -90, true);
        }

        /// <summary>
        /// Retrieves whether the data is imagery or vector or terrain
        /// </summary>
        /// <returns>
        /// The layer's type
        /// </returns>
        public override LayerType GetLayerType()
        {
            return LayerType.Imagery;
        }

        /// <summary>
        /// Retrieves a list of attributes of this WMS's
        /// </summary>
        /// <returns>
        /// A list of LayerAttribute objects.
        /// </returns>
        public override List<LayerAttribute> GetAttributes()
        {
            return new List<LayerAttribute>();
        }

        /// <summary>
        /// Opens connections to data providers.
        /// </summary>
        public override void OpenConnection()
        {
        }

        /// <summary>
        /// Closes connections to data providers.
        /// </summary>
        public override void CloseConnection()
        {
        }

        /// <summary>
        /// Retrieves a list of layers these data sources are made up of.
        /// </summary>
        /// <returns>A list of LayerInfo objects.</returns>
        public override List<LayerInfo> GetLayersList()
        {
            var layers = new List<LayerInfo>();

            // Only a backslash is treated as a separator here, and the appended one is kept in the
            // field across calls.
            if (!_baseFolder.EndsWith("\\")) {
                _baseFolder += "\\";
            }

            // Each .shp file under any subfolder becomes a layer. Its ID is the path relative to
            // the base folder, for example "sub\\roads.shp", and its name is the file name without
            // extension.
            foreach (var folder in Directory.GetFiles(_baseFolder, "*.shp", SearchOption.AllDirectories)) {
                var name = Path.GetFileNameWithoutExtension(folder);
                // Replace removes every occurrence of the base folder string, not just the leading
                // prefix.
                var id = folder.Replace(_baseFolder, string.Empty);
                layers.Add(new LayerInfo() { ID = id, Name = name });
            }

            return layers;
        }

        /// <summary>
        /// Determines if current layer is allowed to be used in connected-to-remote-wfs-server configuration. Additionaly returns a fail reason.
        /// </summary>
        /// <param name="failReason">Reason why component is currently not able to be connected.</param>
        /// <returns>True</returns>
        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;

            return true;
        }




        #endregion

        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            // Only the authority and code derived from the given WKT is offered.
            string nameAndCode = GdalLayer.GetProjecitonAuthorityNameAndCode(defaultWKT);

            return new List<string>() { nameAndCode };
        }

        public override string GetWellKnowText()
        {
            return null;
        }

        /// <summary>
        /// The files are rendered by the local tile engine service, as the server does for tiles.
        /// </summary>
        public byte[] GetData(List<string> ids, LayerBlock requestedBoundingBox, List<LayerBlock> clippingBBoxes, string format, int width, int height, bool transparent, int bgColor, string queryParams, out string contentType, string fullUrl = null, int? flags = null)
        {
            using (var terragate = new SFSDataAdapterTerragate("localhost"))
            {
                return terragate.GetData(ids, requestedBoundingBox, clippingBBoxes, format, width, height, transparent, bgColor, queryParams, out contentType, fullUrl, flags);
            }
        }

        public byte[] GetData(string id, LayerBlock bbox, int width, int height, string format, string queryParams, out string contentType, int? flags = null)
        {
            using (var terragate = new SFSDataAdapterTerragate("localhost"))
            {
                return terragate.GetData(id, bbox, width, height, format, queryParams, out contentType, flags);
            }
        }
    }
}
