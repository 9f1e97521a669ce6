using NHibernate.Linq;

namespace Catalog
{
    /// <summary>
    /// Persisted source type codes: 100-range for Skyline sources, 200-range for spatial databases;
    /// 102 is not used.
    /// </summary>
    public enum CatalogDataSourceType
    {
        SG_Scanner = 100,//Scanner folder
        SG_Upload = 101,
        OSM = 103,
        OracleSpatialDatabase = 200,
        PostgreSqlSpatialDatabase = 201,
        SqlServer = 202,//MS SqlServer
        WMS = 300,//web map service, read by WMTS GetCapabilities
    }

    /// <summary>
    /// Zero-based indexes in the same order, used for autocomplete lookups.
    /// </summary>
    public enum CatalogDataSourceTypeForAutoComplete
    {
        SG_Scanner = 0,
        SG_Upload = 1,
        OSM = 2,
        OracleSpatialDatabase = 3,
        PostgreSQLSpatialDatabase = 4,
        SqlServer = 5//MS SqlServer
    }
}
