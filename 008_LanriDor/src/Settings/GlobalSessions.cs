namespace LanriDor.Settings;

/// <summary>
/// The cluster's shared session data, kept protected as JSON in the catalog's cluster setting
/// (ClusterSetting.GlobalSessions): one entry per server, keyed by server name.
/// </summary>
public class GlobalSessions
{
    public Dictionary<string, ServerDetails> Servers { get; set; } = new Dictionary<string, ServerDetails>();
}

/// <summary>
/// One server's entry in <see cref="GlobalSessions"/>; a server whose entry is older than two
/// minutes counts as offline.
/// </summary>
public class ServerDetails
{
    public DateTime LastUpdatedDt { get; set; }
}
