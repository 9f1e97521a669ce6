/*
 * Builds and caches the list of source adapter definitions, each tying a file pattern to a factory
 * for the adapter that imports it, and selects the definitions that can open a given path. The
 * list is built lazily on the first read of AllAdapters. A fixed set of built-in formats is added
 * first, then the raster formats that the TerraBuilder plug filter manager reports for imagery and
 * elevation, limited to an allow-list of patterns. Building runs under a lock and checks again
 * inside it, so concurrent first callers build the list only once. FindSuitableAdapters narrows
 * the definitions with a predicate and keeps those whose SupportsOpening accepts the path.
 */
using System;
using System.Collections.Generic;
using Catalog.Model;
using Catalog.TBImports;
using IxvaTo.Common.Localization;

namespace Catalog.Importer;

internal static class SourceAdapterDefinitionsManager
{
    /// <summary>
    /// Set during initialization to the RasterComplex definition created for an mpt pattern; it
    /// stays null until AllAdapters has been read, and if both the imagery and the elevation pass
    /// produce an mpt entry it holds the one from the later, elevation, pass.
    /// </summary>
    public static SourceAdapterDefinition MptPlug { get; private set; }

    private static void InitalizeAdapters()
    {
        lock (_sync)
        {
            // Rechecked inside the lock because another thread may have finished building the list
            // between the caller's unlocked null check and this thread acquiring the lock.
            if (_allAdapterDefinitions != null)
            {
                return;
            }

            // The built-in definitions go in first, so they come before the plug-derived raster
            // definitions in AllAdapters and therefore also in FindSuitableAdapters results.
            var adaptersDef = new List<SourceAdapterDefinition>
            {
                new(SpatialItemType.TerraBuilderProject,
                    Localization.L._("SourceAdapter_TBP"),
                    "*.tbp",
                    () => new TBPSourceAdapter()),
                new(SpatialItemType.Feature,
                    Localization.L._("SourceAdapter_Shape"),
                    "*.shp;*.gpkg;*.sqlite",
                    () => new GDALSourceAdapter()),
                new(SpatialItemType.Feature,
                    Localization.L._("SourceAdapter_MapInfo"),
                    "*.tab;*.mif;*.mid",
                    () => new GDALSourceAdapter(),
                    "mapinfo"),
                new(SpatialItemType.KML,
                    Localization.L._("SourceAdapter_GoogeEarth"),
                    "*.kmz;*.kml",
                    () => new GoogleEarthSourceAdapter(),
                    "kml"),
                new(SpatialItemType.Feature,
                    Localization.L._("SourceAdapter_DGN"),
                    "*.dgn",
                    () => new GDALSourceAdapter()),
                new(SpatialItemType.TerraExplorerProject,
                    Localization.L._("SourceAdapter_FLY"),
                    "*.fly",
                    () => new SourceAdapter(SpatialItemType.TerraExplorerProject)),
                new(SpatialItemType.Feature,
                    Localization.L._("SourceAdapter_Autodesk"),
                    "*.dxf",
                    () => new GDALSourceAdapter()),
                new(SpatialItemType.Feature,
                    Localization.L._("SourceAdapter_Geodatabase"),
                    "*.mdb",
                    () => new GDALSourceAdapter()),
                new(SpatialItemType.Imagery,
                    Localization.L._("SourceAdapter_NGA"),
                    "a.toc",
                    () => new SourceAdapter(SpatialItemType.Imagery)),
                new(SpatialItemType.CityBuilderProject,
                    Localization.L._("SourceAdapter_3DMP"),
                    "*.3dmp",
                    () => new ThreeDMLSourceAdapter()),
                new(SpatialItemType.Mesh3DML,
                    Localization.L._("SourceAdapter_3DML"),
                    "*.3dml",
                    () => new ThreeDMLSourceAdapter()),
                new(SpatialItemType.Open3DML,
                    Localization.L._("SourceAdapter_O3DML"),
                    "*.o3dml",
                    () => new OpenThreeDMLSourceAdapter()),
                new(SpatialItemType.PointCloud,
                    "Point Cloud (*.cpt)",
                    "*.cpt",
                    () => new CptSourceAdapter())
            };

            // The foreach variable is a fresh copy in each iteration, so the creator lambdas below
            // capture the raster type of their own pass rather than the last one.
            foreach (SpatialItemType rasterTypeForClosure in new List<SpatialItemType>
                         { SpatialItemType.Imagery, SpatialItemType.Elevation })
            {
                // The wrapper is created for the TerraBuilder type code of this pass (3 for
                // imagery, 4 for elevation) and is disposed once its filters and plug names have
                // been read.
                using (var tbPlugFiltersManag = 
                       new TBPlugFiltersManagerWrapper(TerraBuilderSourceAdapter.GetTBType(rasterTypeForClosure)))
                {
                    // The filter string is split on '|' into alternating description and pattern
                    // entries, so pair i sits at indexes 2i and 2i+1; RemoveEmptyEntries drops
                    // empty entries before the pairing.
                    var filters = tbPlugFiltersManag.GetAllFilters().Split(new[] { '|' }, 
                        StringSplitOptions.RemoveEmptyEntries);
                
                    // The loop starts at pair 1, so pair 0 is never added, and it runs while i is
                    // below Length/2; for example, ten entries give pairs 1 to 4. The same i is
                    // passed to GetPlugName, which matches plug i to pair i.
                    for (var i = 1; i < filters.Length/2; i++)
                    {
                        // This removes all of the GDAL Plugs that the user may not necessarily want.
                        if (filters[i*2+1] == "*.prj" || !m_AllowedRasterFileTypes.Contains(filters[i*2+1])) continue;
                        
                        // Despite its name, extension holds the pair's description entry, and it
                        // is passed as the definition's description argument.
                        var extension = filters[i * 2];
                        var filter = filters[i * 2 + 1];
                        // The trimmed name goes to the adapter creators, while the definitions
                        // below receive GetPlugName(i) untrimmed.
                        string plugName = tbPlugFiltersManag.GetPlugName(i)
                            .Trim(',');
#pragma warning disable SYSLIB1045 // Convert to 'GeneratedRegexAttribute'.
                        if (plugName.StartsWith("picplg", StringComparison.Ordinal) ||
                            plugName.StartsWith("nimplg", StringComparison.Ordinal))
#pragma warning restore SYSLIB1045 // Convert to 'GeneratedRegexAttribute'.            
                        {
                            // TBPlugFiltersManager returns wrong filters for tiff files
                            continue;
                        }

                        // A pattern ending in ii.mpu gets ;*.in.mpu appended so the definition
                        // also matches that ending; ei.mpu and *.en.mpu are handled the same way
                        // below.
                        if (filter.EndsWith("ii.mpu", StringComparison.OrdinalIgnoreCase))
                        {                        
                            filter += ";*.in.mpu";
                        }

                        if (filter.EndsWith("ei.mpu", StringComparison.OrdinalIgnoreCase))
                        {
                            filter += ";*.en.mpu";
                        }
                    
                        // By default the plug is read as this pass's raster type; a pattern ending
                        // in mpt switches the creator to MPTSourceAdapter instead.
                        Func<SourceAdapter> creator = () => new TerraBuilderSourceAdapter(plugName, rasterTypeForClosure);
                        if (filter.EndsWith("mpt", StringComparison.OrdinalIgnoreCase))
                        {
                            creator = () => new MPTSourceAdapter(plugName);
                        }

                        var def = new TerraBuilderSourceAdapterDefinition(
                            tbPlugFiltersManag.GetPlugName(i), rasterTypeForClosure, extension, filter, creator);
                        adaptersDef.Add(def);
                        // An mpt pattern is registered twice: once under this pass's raster type
                        // and once as RasterComplex, and both share the same creator.
                        if (filter.EndsWith("mpt", StringComparison.OrdinalIgnoreCase))
                        {
                            MptPlug = new TerraBuilderSourceAdapterDefinition(
                                tbPlugFiltersManag.GetPlugName(i), SpatialItemType.RasterComplex, extension, filter, creator);
                            adaptersDef.Add(MptPlug);
                        }
                    }
                }
            }

            // Assigned as the last step, after the list is complete; a non-null value is what
            // marks initialization as done for both null checks.
            _allAdapterDefinitions = adaptersDef;
        }
    }
    
    public static List<SourceAdapterDefinition> FindSuitableAdapters(string path)
    {
        // Drops catch-all definitions whose filter is exactly *.*, then keeps those that can open
        // the path.
        return FindSuitableAdapters(AllAdapters, path, s => s.Filter != "*.*");
    }

    public static List<SourceAdapterDefinition> FindSuitableAdapters(string path, SpatialItemType type)
    {
        // Accepts a definition whose type equals the requested one or contains it according to
        // ExtensionMethods.HasFlag, and it also drops *.* definitions.
        return FindSuitableAdapters(AllAdapters, path,
            s => (s.Type == type || ExtensionMethods.HasFlag(s.Type, type)) && s.Filter != "*.*");
    }
    
    public static List<SourceAdapterDefinition> FindSuitableAdapters(IEnumerable<SourceAdapterDefinition> adaptersToTry,
        string path)
    {
        // Unlike the other public overloads, this one keeps *.* definitions and searches only the
        // given collection, not AllAdapters.
        return FindSuitableAdapters(adaptersToTry, path, s => true);
    }

    
    
    private static List<SourceAdapterDefinition> FindSuitableAdapters(IEnumerable<SourceAdapterDefinition> adaptersToTry, 
        string path,
        Func<SourceAdapterDefinition, bool> predicate)
    {
        // Capacity 3 only presizes the list, which still grows for more matches; an empty list,
        // never null, means that no adapter fits.
        var result = new List<SourceAdapterDefinition>(3);
        foreach (SourceAdapterDefinition adapter in adaptersToTry)
        {
            if (predicate(adapter))
            {
                // Can't use try because it changes Type property every time. 
                if (adapter.SupportsOpening(path))
                {
                    result.Add(adapter);
                }
            }
        }

        return result;
    }

    public static IList<SourceAdapterDefinition> AllAdapters
    {
        get
        {
            // Fast path that skips the lock once the list exists; InitalizeAdapters repeats this
            // check under the lock.
            if (_allAdapterDefinitions == null)
            {
                InitalizeAdapters();
            }

            return _allAdapterDefinitions;
        }
    }

    private static List<SourceAdapterDefinition> _allAdapterDefinitions;
    private static readonly object _sync = new();
    /// <summary>
    /// Only filter patterns exactly equal to one of these strings, under the set's default
    /// case-sensitive comparer, survive the plug filter loop.
    /// </summary>
    private static readonly HashSet<string> m_AllowedRasterFileTypes = new()
    {
        "*.mpt",
        "*.tbp"
    };
}
