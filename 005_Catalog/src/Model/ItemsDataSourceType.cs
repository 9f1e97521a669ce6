/*
 * Kinds of data source behind an item, exposed to COM. Unsupported is 0, and the values run
 * without gaps up to ODBC at 13.
 */
namespace Catalog.Model
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum ItemsDataSourceType
    {
        Unsupported = 0,
        OracleSpatialDatabase = 1,
        ECWWebServer = 2,
        WMS = 3,
        TerraGateServer = 4,
        ArcSDERasterServer = 5,
        WFS = 6,
        ArcSDEFeatureServer = 7,

        OracleSpatialFeatureDatabase = 8,
        PostgreSQLSpatialDatabase = 9,
        SqlSpatialFeatureServer = 10,
        OracleServer = 11,

        SqlServer = 12,
        ODBC = 13
    }
}
