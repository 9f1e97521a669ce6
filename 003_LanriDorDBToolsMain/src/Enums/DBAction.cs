/*
 * Database actions Create, Upgrade, Migrate and Drop, with fixed values starting at one.
 */
namespace LanriDor.DBTools.Main.Enums;

public enum DBAction
{
    Create = 1,
    Upgrade = 2,
    Migrate = 3,
    Drop = 4
}
