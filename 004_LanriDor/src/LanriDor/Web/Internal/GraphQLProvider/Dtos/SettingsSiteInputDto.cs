using LanriDor.Settings;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
///     Represents the input data transfer object for the settings of a site.
///     This DTO encapsulates the configuration options for a site, such as
///     whether Draco compression is applied, the presence of layer categories,
///     and allowable service response sizes.
/// </summary>
public class SettingsSiteInputDto
{
    /// <summary>
    ///     Indicates whether Draco compression is enabled for the site settings.
    /// </summary>
    public required bool IsDracoCompression { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether layer categories are enabled for the site.
    /// </summary>
    public required bool EnableLayerCategories { get; set; }

    /// <summary>
    ///     Indicates whether layer categories are enabled for guests.
    /// </summary>
    public bool EnableLayerCategoriesForGuests { get; set; }

    /// <summary>
    ///     Gets or sets the maximum allowed response size for tiled services in megabytes (MB).
    ///     This value represents the upper limit for the size of the response data when accessing tiled services,
    ///     such as custom WMTS. Setting this property to 0 indicates no specific limit.
    /// </summary>
    public double? MaxResponseSize { get; set; }

    /// <summary>
    ///     Represents the default version of 3D tiles to be used in the site configuration.
    ///     This property specifies which version of 3D tiles the site will utilize by default,
    ///     and can be updated to ensure compatibility and support for specific tiling features or improvements.
    /// </summary>
    public string? Default3DTilesVersion { get; set; }

    /// <summary>
    ///     Updates the site settings with the specified configuration parameters.
    /// </summary>
    /// <param name="serverSiteName">
    ///     The name of the server site whose settings should be updated.
    /// </param>
    public void ApplySettings(string serverSiteName)
    {
        // The site must already exist in SettingsBySites; an unknown name throws
        // KeyNotFoundException at this first assignment and no settings change.
        SFSSettings.Instance.SettingsBySites[serverSiteName].IsDracoCompression = IsDracoCompression;
        SFSSettings.Instance.SettingsBySites[serverSiteName].EnableLayerCategories = EnableLayerCategories;
        SFSSettings.Instance.SettingsBySites[serverSiteName].EnableLayerCategoriesForGuests = EnableLayerCategoriesForGuests;
        // A null input becomes 0, which clears any existing limit rather than leaving it
        // unchanged.
        SFSSettings.Instance.SettingsBySites[serverSiteName].MaxResponseSize = MaxResponseSize.GetValueOrDefault();
        // Default3DTilesVersion is optional: a null or empty value keeps the current version.
        if(!string.IsNullOrEmpty(Default3DTilesVersion))
        {
            SFSSettings.Instance.SettingsBySites[serverSiteName].Default3DTilesVersion = Default3DTilesVersion;
        }
    }
}
