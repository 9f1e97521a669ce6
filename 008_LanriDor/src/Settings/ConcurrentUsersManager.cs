using System.Collections.Concurrent;

namespace LanriDor.Settings;

/// <summary>
/// The sessions in use, per site: site id to the set of its session ids. This server's sessions are
/// the cluster's as long as no other server shares its counts.
/// </summary>
public static class ConcurrentUsersManager
{
    public static ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> CurrentClusterTotalSessionsPerSite { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>();

    public static long CurrentServerTotalSession => CurrentClusterTotalSessionsPerSite.Values.Sum(x => (long)x.Count);

    public static long CurrentClusterTotalSession => CurrentServerTotalSession;
}
