/*
 * Carries the global settings sent by a client and copies them into the shared SFSSettings
 * instance. ApplySettings first updates the per-server availability flags. An unknown server name
 * throws there, before any other global value is written. It then assigns each field in turn and
 * starts or stops the catalog task manager to match the auto-scan flag. Writing the values to
 * storage is a separate step, such as SettingsInputDto.SaveSettings.
 */
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;
using System;
using System.Collections.Generic;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the global site settings that will be saved
/// </summary>
public class SettingsGlobalInputDto
{
    public required string ServerName { get; set; }
    public required string ServerTitle { get; set; }
    public required string PublicAccessUrl { get; set; }
    public bool AllowDataSourcesAutoScan { get; set; }
    public bool CORSEnabled { get; set; }
    public required string SameSiteCookies { get; set; }
    public bool FadeEnabled { get; set; }
    public string? SGServicesSource { get; set; }
    public required string DataLocation { get; set; }
    public required string Language { get; set; }
    public int WMSJpegQuality { get; set; }
    public int WMSImageQuality { get; set; }
    public int WMSMaximumImageSize { get; set; }
    public int FreeTBPConn { get; set; }
    public int MinTBPConn { get; set; }
    public int MaxFusersPerTBP { get; set; }
    /// <summary>
    /// Starts empty, but the setter accepts null, and ApplyServerAllowed skips a null list.
    /// </summary>
    public List<KeyValuePair<string, bool>> ServersIsAvailable { get; set; } = new();

    /// <summary>
    /// Applies all the global settings
    /// </summary>
    public void ApplySettings()
    {
        ApplyServerAllowed();

        SFSSettings.Instance.ServerName = ServerName;

        SFSSettings.Instance.ServerTitle = ServerTitle;

        // Spaces and slashes are stripped from both ends, so " /site/ " is stored as "site".
        SFSSettings.Instance.PublicAccessUrl = PublicAccessUrl.Trim(' ', '/');

        SFSSettings.Instance.Language = Language;

        SFSSettings.Instance.AllowDataSourcesAutoScan = AllowDataSourcesAutoScan;
        // The task manager is switched every time settings are applied, whether or not the flag
        // changed.
        if (AllowDataSourcesAutoScan)
        {
            CatalogAPI.Instance.StartCatalogTaskManager();
        }
        else
        {
            CatalogAPI.Instance.StopCatalogTaskManager();
        }

        SFSSettings.Instance.CORSEnabled = CORSEnabled;

        // The parse ignores case, so "lax" and "Lax" both match. A value that fails to parse
        // leaves the current setting unchanged.
        if (Enum.TryParse<Microsoft.AspNetCore.Http.SameSiteMode>(SameSiteCookies, ignoreCase: true, out var parsedEnumValue))
        {
            SFSSettings.Instance.SameSiteCookies = parsedEnumValue;
        }

        // The flag is stored inverted, as FadeDisabled.
        SFSSettings.Instance.FadeDisabled = !FadeEnabled;

        SFSSettings.Instance.SGServicesSource = SGServicesSource;

        SFSSettings.Instance.DataLocation = DataLocation.Trim();

        SFSSettings.Instance.WMSJpegQuality = WMSJpegQuality;

        SFSSettings.Instance.WMSImageQuality = WMSImageQuality;

        SFSSettings.Instance.WMSMaximumImageSize = WMSMaximumImageSize;

        SFSSettings.Instance.FreeTBPConnMinutes = FreeTBPConn;

        SFSSettings.Instance.MinTBPConn = MinTBPConn;

        SFSSettings.Instance.MaxFusersPerTBP = MaxFusersPerTBP;
    }

    private void ApplyServerAllowed()
    {
        var serversAllowed = SFSSettings.Instance.ServersAllowed;
        if (ServersIsAvailable is not null)
        {
            // Entries are applied one at a time. When a later key is unknown, the earlier entries
            // have already been changed.
            foreach (var serverToAllow in ServersIsAvailable)
            {
                if (!serversAllowed.ContainsKey(serverToAllow.Key))
                {
                    throw new Exception($"Server name does not exist: {serverToAllow.Key}");
                }

                // Only keys that already exist are overwritten. No server is ever added here.
                serversAllowed[serverToAllow.Key] = serverToAllow.Value;
            }
        }
    }
}
