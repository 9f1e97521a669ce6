/*
 * Database engines with fixed values; GetDBType reports the provider's engine.
 */
namespace LanriDor.DBTools.Main.Enums;

public enum DBType
{
    PostgreSQL = 1,
    MySQL = 2,
    SQLite = 3
}
