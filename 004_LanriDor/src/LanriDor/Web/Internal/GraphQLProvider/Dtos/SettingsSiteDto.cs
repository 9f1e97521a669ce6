using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;

using KeyNotFoundException = System.Collections.Generic.KeyNotFoundException;
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
///     Represents a data transfer object (DTO) containing settings for a specific site.
///     This class provides access to site-specific configurations, including options
///     such as Draco compression, layer category settings, and expiration dates.
/// </summary>
public class SettingsSiteDto
{
    private readonly ILogger<QuerySettings> _logger;
    private readonly IConfiguration _configuration;
    private readonly ServerSite _serverSite;
    private readonly SiteSettings _siteSettings;
    private readonly SettingsTEFConfigurationsDto _tefConfigurations;

    /// <summary>
    ///     Represents the settings for the current site, including network configurations,
    ///     response size limits, and TerraExplorer Fusion (TEF) configurations.
    /// </summary>
    public SettingsSiteDto(IConfiguration configuration, HttpContext httpContext, ILogger<QuerySettings> logger)
    {
        // Both constructors run the same steps in the same order; a change to one must be mirrored
        // in the other.
        _serverSite = SFSSettings.Instance.GetCurrentServerSite(httpContext) ??
                      throw new ArgumentNullException(nameof(_serverSite));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // The dictionary indexer runs before the null check, so a missing site name throws
        // KeyNotFoundException from the indexer itself. The custom message only appears when the
        // stored entry is null.
        _siteSettings = SFSSettings.Instance.SettingsBySites[_serverSite.Name] ??
                        throw new KeyNotFoundException("Site settings not found."); // Load site settings into the DTO
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The child DTOs are built here rather than lazily, so any exception they throw fails the
        // whole settings query.
        SameSiteCookies = new SettingsSameSiteCookiesDto(_serverSite);
        ResponseSizeInfo = new ResponseSizeInfoDto(_configuration, _serverSite);
        _tefConfigurations = new SettingsTEFConfigurationsDto(_serverSite, _logger);
        // This must run last because it reads the logger, which is assigned above.
        SiteExpirationDate = GetSiteExpireDate();
    }

    /// <summary>
    ///     Represents site-specific settings, configurations, and information for the current site.
    /// </summary>
    public SettingsSiteDto(IConfiguration configuration, string currentSiteName, ILogger<QuerySettings> logger)
    {
        _serverSite = SFSSettings.Instance.GetCurrentServerSiteByName(currentSiteName) ??
                      throw new ArgumentNullException(nameof(_serverSite));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _siteSettings = SFSSettings.Instance.SettingsBySites[_serverSite.Name] ??
                        throw new KeyNotFoundException("Site settings not found."); // Load site settings into the DTO
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        SameSiteCookies = new SettingsSameSiteCookiesDto(_serverSite);
        ResponseSizeInfo = new ResponseSizeInfoDto(_configuration, _serverSite);
        _tefConfigurations = new SettingsTEFConfigurationsDto(_serverSite, _logger);
        SiteExpirationDate = GetSiteExpireDate();
    }

    /// <summary>
    ///     Indicates whether Draco compression is enabled for the server site.
    /// </summary>
    public bool IsDracoCompression => _siteSettings.IsDracoCompression;

    /// <summary>
    ///     Gets a value indicating whether layer categories are enabled for the site.
    /// </summary>
    public bool? EnableLayerCategories => _siteSettings.EnableLayerCategories;

    /// <summary>
    ///     Gets a value indicating whether layer categories are enabled for guests.
    /// </summary>
    public bool? EnableLayerCategoriesForGuests => _siteSettings.EnableLayerCategoriesForGuests;

    /// <summary>
    ///     Gets the SameSiteCookies configuration for the current site settings.
    /// </summary>
    public SettingsSameSiteCookiesDto SameSiteCookies { get; }

    /// <summary>
    ///     Gets the public streaming URL for live streaming services.
    /// </summary>
    public string PublicStreamingUrl => SFSSettings.Instance.GetPublicSiteAccessUrl(_serverSite.Name, null).Trim('/') + "/Streamer";

    /// <summary>
    ///     Gets the size information related to responses, including settings for maximum response size and warnings.
    /// </summary>
    public ResponseSizeInfoDto ResponseSizeInfo { get; }

    /// <summary>
    ///     Gets the TEF (TerraExplorer Fusion) configuration settings for the site.
    /// </summary>
    public SettingsTEFConfigurationsDto TEFConfigurations => _tefConfigurations;

    /// <summary>
    ///     The version of the BrineTro Server.
    /// </summary>
    public string ServerVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown version";

    /// <summary>
    ///     Retrieves the expiration information for the current server site.
    /// </summary>
    /// <returns>
    ///     A <see cref="SettingsSiteExpirationDateDto" /> object containing the expiration status and message for the site.
    /// </returns>
    public SettingsSiteExpirationDateDto SiteExpirationDate { get; }

    /// <summary>
    ///     Represents the default version of 3D Tiles for the site.
    /// </summary>
    public SettingsDefault3DTilesVersionDto Default3DTilesVersion => new(_serverSite);

    /// <summary>
    ///     Retrieves the site's expiration date, determines if it should show a warning,
    ///     and provides a message indicating the expiration status.
    /// </summary>
    /// <returns>
    ///     A <see cref="SettingsSiteExpirationDateDto" /> instance containing details about
    ///     the site's expiration date, a flag indicating the warning status,
    ///     and relevant message to display.
    /// </returns>
    private SettingsSiteExpirationDateDto GetSiteExpireDate()
    {
        var showWarning = false;
        var expireDateString = "Unlimited";
        try
        {
            var daysTillExpiration = 0.0M;
            // A default DateTime means no expiry is set, and the message stays "Unlimited" with no
            // warning.
            if (_serverSite.ExpireDate.Date > DateTime.MinValue.Date)
            {
                expireDateString = _serverSite.ExpireDate.ToLocalTime()
                    .ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // Fractional days are floored and then one is added. For example, 2.4 days left
                // gives 3, 0.2 days left gives 1 ("tomorrow"), and -0.5 days gives 0 ("today").
                daysTillExpiration = (int)Math.Floor((_serverSite.ExpireDate - DateTime.Now).TotalDays + 1);
                // && binds tighter than ||. A configured warn window greater than 1 day is used as
                // is; otherwise the window falls back to 5 days. For example, ExpireWarnDays 30
                // warns when 29 or fewer days remain.
                if (SFSSettings.Instance.ExpireWarnDays > 1 &&
                    daysTillExpiration < SFSSettings.Instance.ExpireWarnDays ||
                    SFSSettings.Instance.ExpireWarnDays <= 1 && daysTillExpiration < 5)
                {
                    showWarning = true;
                    expireDateString += daysTillExpiration < 0 ? " (expired)"
                        : daysTillExpiration == 0 ? " (expires today)"
                        : daysTillExpiration == 1 ? " (expires tomorrow)"
                        : $" (expires in {daysTillExpiration} days)";
                }
            }

            return new SettingsSiteExpirationDateDto
            {
                IsExpirationCalculated = true,
                Message = expireDateString,
                ShowWarning = showWarning
            };
        }
        catch (Exception ex)
        {
            // On failure a warning is still raised, with an empty message and
            // IsExpirationCalculated false, so clients can tell this apart from a real status.
            _logger.LogError(ex, "Error while trying to return expiration date of site");
            return new SettingsSiteExpirationDateDto
            {
                IsExpirationCalculated = false,
                Message = string.Empty,
                ShowWarning = true
            };
        }
    }
}
