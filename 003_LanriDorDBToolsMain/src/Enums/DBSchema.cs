/*
 * Schema selector; the custom actions read their source rows from Catalog.
 */
namespace LanriDor.DBTools.Main.Enums;

public enum DBSchema
{
    All = 1,
    Catalog = 2,
    Messages = 3,
    SGStatistics = 4
}
