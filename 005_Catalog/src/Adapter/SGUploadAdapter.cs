/*
 * Upload adapter that reuses the scanner adapter's layer scan: Scan hands the same parameters to
 * the inherited ScanLayers.
 */
using System.Collections.Generic;
using Catalog.Importer;
using Catalog.Model;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;

namespace Catalog.Adapter
{
    public class SGUploadAdapter : SGScannerAdapter
    {
        public override List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager)
        {
            return ScanLayers(importParameters, outputMessageManager);
        }
    }
}
