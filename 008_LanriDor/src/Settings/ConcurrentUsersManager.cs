using System.Collections.Concurrent;
using Catalog.Model;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Settings;

/// <summary>
/// The sessions in use, per site: site id to the set of its session ids. This server's sessions are
/// the cluster's as long as no other server shares its counts.
/// </summary>
public static class ConcurrentUsersManager
{
    private const string SessionCookieName = "SGSession";

    public static ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> CurrentClusterTotalSessionsPerSite { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>();

    public static long CurrentServerTotalSession => CurrentClusterTotalSessionsPerSite.Values.Sum(x => (long)x.Count);

    public static long CurrentClusterTotalSession => CurrentServerTotalSession;

    /// <summary>
    /// Starts the counts afresh at server start.
    /// </summary>
    public static void Init()
    {
        CurrentClusterTotalSessionsPerSite.Clear();
    }

    /// <summary>
    /// Counts the request's session (the SGSession cookie) in the site of the item it reads; a new
    /// session beyond the licensed maximum or the site's limit is refused.
    /// </summary>
    public static void SessionCheckin(HttpContext context, SpatialItem item)
    {
        string sessionId = GetSessionId(context);
        CatalogSite site = item?.ItemUser?.Site;
        if (string.IsNullOrEmpty(sessionId) || site == null)
        {
            return;
        }

        var siteSessions = CurrentClusterTotalSessionsPerSite.GetOrAdd(site.Id.ToString(), _ => new ConcurrentDictionary<string, byte>());
        if (siteSessions.ContainsKey(sessionId))
        {
            return;
        }

        if (!IsSessionIdUsable(sessionId, context) || (site.LimitSessionsFlag && siteSessions.Count >= site.LimitSessionsValue))
        {
            throw new SGConcurrentUsersException($"The concurrent sessions limit is reached (site {site.Name})");
        }

        siteSessions.TryAdd(sessionId, 0);
    }

    /// <summary>
    /// A session may be used when it is counted already, or when the cluster's sessions are below
    /// the licensed maximum (SFSSettings.MaxClusterActiveUsers).
    /// </summary>
    public static bool IsSessionIdUsable(string sessionId, HttpContext context)
    {
        if (string.IsNullOrEmpty(sessionId) || CurrentClusterTotalSessionsPerSite.Values.Any(s => s.ContainsKey(sessionId)))
        {
            return true;
        }

        return CurrentClusterTotalSession < SFSSettings.Instance.MaxClusterActiveUsers;
    }

    private static string GetSessionId(HttpContext context)
    {
        if (context.Request.Cookies.TryGetValue(SessionCookieName, out string session))
        {
            return session;
        }

        return context.Items.TryGetValue(SessionCookieName, out object item) ? item?.ToString() : null;
    }
}
