using LanriDor.Settings;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the site settings that will be saved
/// </summary>
public class SettingsInputDto
{
    public required SettingsSiteInputDto SettingsSiteInput { get; set; }

    public SettingsGlobalInputDto? SettingsGlobalInput { get; set; }

    /// <summary>
    /// Settings are reloaded after saving so that later reads see the persisted state.
    /// </summary>
    public static void SaveSettings(long siteId)
    {
        SFSSettings.Instance.Save(siteId);
        SFSSettings.Instance.LoadAllSettings();
    }
}
