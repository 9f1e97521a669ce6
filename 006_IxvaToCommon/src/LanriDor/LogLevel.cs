/*
 * Log severity levels ordered from Error (1) to Debug (5), each with a lowercase Description text;
 * Warn's is "warning".
 */
using System.ComponentModel;

namespace LanriDor
{
    using System.ComponentModel;

    public enum LogLevel
    {
        [Description("error")]
        Error = 1,

        [Description("warning")]
        Warn = 2,

        [Description("info")]
        Info = 3,

        [Description("admin")]
        Admin = 4,

        [Description("debug")]
        Debug = 5
    }

}
