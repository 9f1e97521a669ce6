/*
 * Contract that each catalog data source adapter implements: scan a source into spatial items,
 * test its connection, and refresh one item's adapter data.
 */
using System.Collections.Generic;
using Catalog.Importer;
using Catalog.Model;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;

namespace Catalog.Adapter
{
    public interface ICatalogAdapter
    {
        List<SpatialItem> Scan(CatalogImportParameters importParameters, OutputMessageManager outputMessageManager);
        bool CheckConnection(CatalogImportParameters importParameters);
        bool UpdateFromDataAdapter(SpatialItem spatialItem);
    }
}
