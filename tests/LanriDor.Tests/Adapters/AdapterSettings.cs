using IxvaTo.Common;

namespace LanriDor.Tests.Adapters;

/// <summary>
/// The adapters read the server's settings, which the server loads at its start.
/// </summary>
internal static class AdapterSettings
{
    private static readonly object Lock = new();
    private static bool _loaded;

    /// <summary>The one settings dictionary of the test process; the catalog tests add theirs to it.</summary>
    public static readonly Dictionary<string, string> Values = new();

    public static void Load()
    {
        lock (Lock)
        {
            if (_loaded)
                return;
            SGConfigurationManager.AppSettings.Set(Values);
            _loaded = true;
        }
    }
}
