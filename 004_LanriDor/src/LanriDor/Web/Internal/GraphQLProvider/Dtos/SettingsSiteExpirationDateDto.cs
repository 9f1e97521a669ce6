namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
///     Represents the expiration settings for a site.
/// </summary>
public class SettingsSiteExpirationDateDto
{
    /// <summary>
    ///     Indicates whether the expiration date of the site has been calculated.
    ///     This flag is used to determine if the expiration-related properties such as
    ///     ShowWarning and Message are valid and can be accessed.
    /// </summary>
    public bool IsExpirationCalculated { get; set; }

    /// <summary>
    ///     Indicates whether a warning should be displayed related to the site expiration settings.
    /// </summary>
    public required bool ShowWarning { get; set; }

    /// <summary>
    ///     Represents a message related to the site's expiration status or relevant details.
    ///     This property is used to provide additional information or feedback to inform about
    ///     the expiration settings of the site, such as errors, warnings, or status messages.
    /// </summary>
    public required string Message { get; set; }
}
