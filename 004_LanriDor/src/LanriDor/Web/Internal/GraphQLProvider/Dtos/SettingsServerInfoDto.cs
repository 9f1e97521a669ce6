using LanriDor.Settings;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Setting Server Info of the returned site for user login- data transfer object that is used to 
/// transfer data between the server and the client
/// </summary>
public class SettingsServerInfoDto()
{
    /// <summary>
    /// Gets the version of the server.
    /// </summary>
    public required string ServerVersion { get; set; }

    /// <summary>
    /// Gets the selected language.
    /// </summary>
    public required string SelectedLanguage { get; set; }

    /// <summary>
    /// Gets the default site.
    /// </summary>
    public string? DefaultSite { get; set; }

    /// <summary>
    /// Indicates if TEF Plus license is allowed.
    /// </summary>
    public bool isTEFPlusLicenseAllowed { get; set; }

    /// <summary>
    /// Indicates if Public Project license feature is allowed or is part of the License.
    /// </summary>
    public bool isPublicProjectLicenseAllowed { get; set; }

    /// <summary>
    /// Flag to determine whether the custom authentication is turned on.
    /// </summary>
    public bool isCustomAuth { get; set; }
}
