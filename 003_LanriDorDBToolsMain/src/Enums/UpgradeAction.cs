/*
 * Upgrade phase, compared case-insensitively with a script marker's Pre or Post prefix.
 */
namespace LanriDor.DBTools.Main.Enums;

public enum UpgradeAction
{
    Pre,
    Post
}
