using IxvaTo.Common.Localization;
using Catalog.Model;
using LanriDor.Settings;
using System.Collections.Generic;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using System.Text.Json;
using System.IO;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
///     Represents the TEF (TerraExplorer Fusion) configurations for a specific site, including supported languages,
///     login modes, and TEF data settings.
/// </summary>
public class SettingsTEFConfigurationsDto
{
    private readonly ServerSite _serverSite;
    private readonly ILogger<QuerySettings> _logger;

    /// <summary>
    ///     Gets or sets the list of TEF data entries.
    /// </summary>
    /// <remarks>
    ///     Each entry in the list represents a TEF data object, which includes details
    ///     such as the unique key, custom scripts, and TEF configurations.
    /// </remarks>
    public List<SettingsTefDataDto> TefDataList { get; set; } = [];

    /// <summary>
    ///     Dictionary of login mode options for the TEF configuration,
    ///     specifying how users can authenticate access.
    /// </summary>
    public Dictionary<string, string> TefLoginModeOptions { get; set; } = [];

    /// <summary>
    ///     Dictionary of language options for the TEF configuration,
    ///     listing available supported languages and their values.
    /// </summary>
    public Dictionary<string, string> TefLanguageOptions { get; set; } = [];

    public SettingsTEFConfigurationsDto(ServerSite serverSite, ILogger<QuerySettings> logger)
    {
        _serverSite = serverSite;
        _logger = logger;

        // Running this from the constructor means every site settings query makes catalog calls
        // and scans the language directory.
        ApplySettings();
    }

    protected void ApplySettings()
    {
        SetLoginModeOptions();

        SetLanguageOptions();

        SetTefDataList();
    }

    private void SetTefDataList()
    {
        var tefConfigs = CatalogAPI.Instance.GetTEFConfigs(_serverSite.CatalogItem);
        foreach (var config in tefConfigs)
        {
            // Each config id triggers a second catalog lookup inside GetTefSettings.
            TefDataList.Add(GetTefSettings(config.Id));
        }
    }

    private void SetLanguageOptions()
    {
        string tefLibPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tef", "Lang");
        if (Directory.Exists(tefLibPath))
        {
            var languageFolders = Directory.GetDirectories(tefLibPath);
            foreach (string folder in languageFolders)
            {
                string folderName = Path.GetFileName(folder);
                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    // The folder name is used as both key and value, so the options list mirrors
                    // the subdirectories under tef/Lang exactly.
                    TefLanguageOptions[folderName] = folderName;
                }
            }
        }
        else
        {
            Console.WriteLine("Localization directory not found: " + tefLibPath);
        }
    }

    private void SetLoginModeOptions()
    {
        // Add throws on a duplicate key, so this must run only once per instance.
        TefLoginModeOptions.Add("none", Localization.L._("Settings_LoginMode_None"));
        TefLoginModeOptions.Add("force", Localization.L._("Settings_LoginMode_Force"));
        TefLoginModeOptions.Add("token", Localization.L._("Settings_LoginMode_Token"));
    }

    private SettingsTefDataDto GetTefSettings(long key)
    {
        var settings = new JsonObject();
        var tefConfig = new TEFConfigFile();
        // When no config is found for the key, an empty TEFConfigFile is used, which takes the
        // create branch below.
        var config = CatalogAPI.Instance.GetTEFConfig(key);
        if (config != null)
        {
            tefConfig = config.Clone();
        }

        if (!tefConfig.IsTransient())
        {
            var strSettings = tefConfig.JsonValue.ToString();
            // Deserialize can return null for JSON "null", which is why the fields below are read
            // with ?.
            settings = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(strSettings);
        }
        else
        {
            var param = CatalogAPI.Instance.GetDefaultTEFConfig(_serverSite.CatalogItem);
            if (param == null)
            {
                param = CatalogAPI.Instance.GetDefaultTEFConfig(CatalogAPI.Instance.GetDefaultSite());
            }

            // In the create branch the settings are read from the default TEF config, or stay
            // empty when none is found.
            string strDefaultSettings = param?.JsonValue?.ToString() ?? "{}";
            settings = System.Text.Json.JsonSerializer.Deserialize<JsonObject>(strDefaultSettings);
        }

        var settingsTefDataDto = new SettingsTefDataDto
        {
            Key = key,
            Name = tefConfig.Name,
            IsDefault = tefConfig.IsBaseConfig,
            Language = settings?.lang,
            CustomLanguage = settings?.customLang,
            StartupScript = settings?.startupScript,
            CssScript = settings?.cssScript,
            LoginMode = settings?.loginMode,
            LoginToken = settings?.token
        };

        return settingsTefDataDto;
    }
}
