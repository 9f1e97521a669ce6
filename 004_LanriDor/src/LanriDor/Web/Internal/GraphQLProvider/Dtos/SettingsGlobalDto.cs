using HotChocolate.Types;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Http;
using IxvaTo.Common;
using Microsoft.Extensions.Logging;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Setting Global data transfer object that is used to 
/// transfer data between the server and the client
/// </summary>
public class SettingsGlobalDto
{
    /// <summary>
    /// When true, most getters return null. AllowDataSourcesAutoScan is the exception and is always
    /// read from SFSSettings.
    /// </summary>
    private readonly bool _siteAdminView;
    private readonly IConfiguration? _configuration;
    private readonly ServerSite? _serverSite;
    private readonly ILogger<QuerySettings>? _logger;

    /// <summary>
    /// This is the full view. The current site is resolved from the request, and the languages and
    /// cookie lists read from it.
    /// </summary>
    public SettingsGlobalDto(IConfiguration configuration, HttpContext httpContext, ILogger<QuerySettings>? logger)
    {
        _serverSite = SFSSettings.Instance.GetCurrentServerSite(httpContext);
        _configuration = configuration;
        _logger = logger;
        _siteAdminView = false;
    }

    public SettingsGlobalDto(HttpContext httpContext)
    {
        _siteAdminView = true;
        _serverSite = null;
        _configuration = null;
        _logger = null;
    }

    /// <summary>
	/// Gets the server name.
	/// </summary>
    public string? ServerName
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.ServerName;
        }
    }

    /// <summary>
    /// Gets the server title.
    /// </summary>
    public string? ServerTitle
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.ServerTitle;
        }
    }

    /// <summary>
    /// Gets the public access URL that the server is accessible on.
    /// </summary>
    public string? PublicAccessUrl
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.PublicAccessUrl;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the public access URL is overwritten by the PublicUrl app setting.
    /// </summary>
    public bool? IsPublicAccessUrlOverwritten
    {
        // The URL counts as overwritten only when the PublicUrl app setting holds non-whitespace
        // text; a blank or whitespace-only value counts as not set.
        get
        {
            if (_siteAdminView) return null;
            return !string.IsNullOrEmpty(
                SGConfigurationManager.AppSettings["PublicUrl"]?.Trim());
        }
    }

    /// <summary>
    /// Gets a value indicating whether to allow the server to scan the data sources automatically periodically.
    /// </summary>
	public bool AllowDataSourcesAutoScan => SFSSettings.Instance.AllowDataSourcesAutoScan;

    /// <summary>
    /// Gets a value indicating whether CORS is enabled or not.
    /// </summary>
    public bool? CORSEnabled
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.CORSEnabled;
        }
    }

    /// <summary>
    /// Gets a value indicating the types of Same-Site Cookies this site uses.
    /// </summary>
    public SettingsSameSiteCookiesDto? SameSiteCookies
    {
        get
        {
            if (_siteAdminView) return null;
            // A new DTO is built on every read, so the option list reflects the current
            // SFSSettings value.
            return new SettingsSameSiteCookiesDto(_serverSite);
        }
    }

    /// <summary>
	/// Gets a value indicating whether fade effect is enabled or not.
	/// </summary>
    public bool? FadeEnabled
    {
        get
        {
            if (_siteAdminView) return null;
            return !SFSSettings.Instance.FadeDisabled;
        }
    }
     
    /// <summary>
    /// Gets the path of the Externals Service (SGServices)-
    /// the source of the libraries used on the server.
    /// </summary>
    public string? SGServicesSource
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.SGServicesSource;
        }
    }
    
    /// <summary>
    /// Gets a value indicating on which data location we should scan data.
    /// </summary>
    public string? DataLocation
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.DataLocation;
        }
    }
    
    public SettingsLanguagesDto? Languages
    {
        get
        {
            // Languages also needs both the site and the logger, so it is null whenever either is
            // missing, even in the full view.
            if ((!_siteAdminView) && (_serverSite != null) && (_logger != null))
                return new SettingsLanguagesDto(_serverSite, _logger);
			return null;
		}
    }

	/// <summary>
	/// Gets the jpeg quality for WMS.
	/// </summary>
	public int? WMSJpegQuality
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.WMSJpegQuality;
		}
	}

	/// <summary>
	/// Gets the image quality for WMS.
	/// </summary>
	public int? WMSImageQuality
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.WMSImageQuality;
		}
	}
	
    /// <summary>
    /// Gets the maximum image size for WMS.
    /// </summary>
    public int? WMSMaximumImageSize
    {
	    get
	    {
		    if (_siteAdminView) return null;
		    return SFSSettings.Instance.WMSMaximumImageSize;
	    }
    }

	/// <summary>
	/// Gets the minutes after which a free tile based portal is disconnected.
	/// </summary>
	public int? FreeTBPConn
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.FreeTBPConnMinutes;
		}
	}
	
	/// <summary>
	/// Gets the min tile based portal concurrent connections.
	/// </summary>
	public int? MinTBPConn
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.MinTBPConn;
		}
	}

	/// <summary>
	/// Gets a value indicating the maximum number of connections (fusers) per one Tile-Based Portal.
	/// </summary>
	public int? MaxFusersPerTBP
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.MaxFusersPerTBP;
		}
	}

	/// <summary>
	/// Gets the catalog's DB dir.
	/// </summary>
	public string? DBDir
	{
		get
		{
			if (_siteAdminView) return null;
			return GetDbDir();
		}
	}

	/// <summary>
	/// Only the full-view constructor sets _configuration. Callers must check the site-admin flag
	/// before calling this, or the null-forgiving access throws.
	/// </summary>
	private string GetDbDir()
	{
		// A configured DBDir is returned as it is. Otherwise the path is built from the local
		// app-data folder, the server config folder name and the catalog DB file name.
		var dbDir = _configuration!["AppSettings:DBDir"];
		if (!string.IsNullOrEmpty(dbDir))
		{
			return dbDir;
		}

		var appDataFolder = Methods.GetAppDataLocalFolder();
		return Path.Combine(appDataFolder, Methods.GetServerConfigFolderName(), Methods.GetCatalogDBFileName());
	}

	/// <summary>
	/// Gets the License type.
	/// </summary>
	public string? LicenseType
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.LicenseType;
		}
	}
	
	/// <summary>
	/// Gets the License serial.
	/// </summary>
	public string? LicenseSerial
	{
		get
		{
			if (_siteAdminView) return null;
			return SFSSettings.Instance.LicenseSerial;
		}
    }

    /// <summary>
	/// Gets the License expire date as "dd-MMM-yyyy".
	/// </summary>
    public string? LicenseExpire
    {
        get
        {
            if (_siteAdminView) return null;
            // The invariant culture keeps month names in English, for example 05-Mar-2026,
            // whatever the server locale is.
            return SFSSettings.Instance.LicenseExpire.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
	/// Gets the license expire "x" number of days left.
	/// </summary>
    public int? ExpireLicenseDaysLeft
    {
        get
        {
            if (_siteAdminView) return null;
            return SFSSettings.Instance.ExpireLicenseDaysLeft;
        }
    }

    public SettingsServersDto? Servers
    {
        get
        {
            if (_siteAdminView) return null;
            // _serverSite may be null here; the servers list does not depend on the site.
            return new SettingsServersDto(_serverSite);
        }
    }
}
