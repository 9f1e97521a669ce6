using IxvaTo.Common;

namespace LanriDor.Tests.Adapters;

/// <summary>
/// The adapters read the server's settings, which the server loads at its start.
/// </summary>
internal static class AdapterSettings
{
    private static readonly object Lock = new();
    private static bool _loaded;

    public static void Load()
    {
        lock (Lock)
        {
            if (_loaded)
                return;
            SGConfigurationManager.AppSettings.Set(new Dictionary<string, string>());
            _loaded = true;
        }
    }
}
