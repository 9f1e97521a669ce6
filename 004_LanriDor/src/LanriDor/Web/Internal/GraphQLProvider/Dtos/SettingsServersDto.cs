using HotChocolate.Types;
using Newtonsoft.Json;
using LanriDor.LicenseManager.Objects;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;
using System;
using System.Linq;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Server data transfer object that is used to 
/// transfer data between the server and the client.
/// This list contains all servers which are active (were updated in the last 2 minutes)
/// </summary>
public class SettingsServersDto : SettingsListItemBase
{
    public SettingsServersDto(ServerSite? serverSite) : base(serverSite)
    {
    }

    /// <summary>
    /// Only servers whose last update was no more than 2 minutes ago are listed, sorted by name,
    /// each labelled "online".
    /// </summary>
    protected override void ApplySettings()
    {
        // Any failure while reading, unprotecting or deserializing the sessions is swallowed. The
        // list may then be empty or only partly filled, and the method still finishes.
        try
        {
            var clusterSettings = Catalog.Model.CatalogAPI.Instance.GetClusterSetting();
            if (!String.IsNullOrEmpty(clusterSettings?.GlobalSessions))
            {
                var jsonGS = Catalog.Model.CatalogAPI.Unprotect(clusterSettings.GlobalSessions);
                var gsds = JsonConvert.DeserializeObject(jsonGS, typeof(GlobalSessions)) as GlobalSessions;
                var dtn = DateTime.UtcNow;
                var ls = gsds?.Servers?.Where(s => ((dtn - s.Value.LastUpdatedDt).TotalMinutes <= 2)).Select(s => s.Key).OrderBy(s => s).Select(s => s).ToList() ?? [];
                foreach (var s in ls)
                {
                    List.Add(s, "online");
                }
            }
        }
        catch
        {
        }

        // No server is ever preselected.
        SelectedItem = "";
        IsEnabled = true;
    }
}
