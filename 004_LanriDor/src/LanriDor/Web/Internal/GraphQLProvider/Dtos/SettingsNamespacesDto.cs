using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Setting Namespaces data transfer object that is used to 
/// transfer data between the server and the client
/// </summary>
public class SettingsNamespacesDto : SettingsListItemBase
{
    public SettingsNamespacesDto(ServerSite serverSite) : base(serverSite)
    {
    }

    protected override void ApplySettings()
    {
        var namespaces = SFSSettings.Instance.Namespaces;
        // Entries are added in the order the Namespaces collection yields them, with no filtering.
        foreach (var n in namespaces)
        {
            List.Add(n.Key, n.Value);
        }
    }
}
