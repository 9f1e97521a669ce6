/*
 * Holds the server's process-wide settings as a single lazily created object whose
 * SettingsSGAttribute properties are loaded from and saved to catalog database rows, either as
 * global rows or as rows per site. Instance checks the global license first (except on Mono),
 * creates the object through Load and ReadGlobalSettings, and copies license details onto it on
 * every access. After creation, a background loop reloads changed catalog rows every five seconds
 * and applies them by reflection to this object and to per-site SiteSettings; it can also end the
 * process when a newer restart time is stored. The remaining methods answer request-time
 * questions: layer lookup by id or alias, user activity and expiry, layer access decisions,
 * session counts for display and category trees.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanriDor.LicenseManager;
using LanriDor.LicenseManager.Objects;
using LanriDor.ObjectsManager;
using LanriDor.Security;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using UIBase;
using HttpUtility = System.Web.HttpUtility;

namespace LanriDor.Settings;

using Catalog.Model;
using Catalog.TBImports;

[Serializable]
public class SFSSettings
{
	/// <summary>
	/// Assigned in the static constructor; the name gains ".mono" when running on Mono, and
	/// GetLocalSettingsFileName joins it to the assembly directory.
	/// </summary>
	private static readonly string LOCAL_SETTINGS_FILE_NAME;

	public const double RESPONSE_SIZE_DEFAULT = 20.0;

	public const bool SHOW_CATEGORIES_PANEL_DEFAULT = false;

	public const bool SHOW_CATEGORIES_PANEL_FOR_GUEST_DEFAULT = false;

	/// <summary>
	/// The single shared settings object, created only by Load while holding _sync and returned by
	/// Instance.
	/// </summary>
	private static SFSSettings _instance;

	/// <summary>
	/// Lock object used by Load, Save and the per-site session lookup.
	/// </summary>
	private static readonly object _sync;

	private string _dataLocation = string.Empty;

	private SerializableStringDictionary<string> _namespaces = new SerializableStringDictionary<string>();

	private LayersManager _LayersManager = new LayersManager();

	private UsersManager _UsersManager = new UsersManager();

	private SitesManager _SitesManager = new SitesManager();

	private AliasesManager _AliasToLayer = new AliasesManager();

	private ResourceToProjectsManager _ResourceFolderToProjects = new ResourceToProjectsManager();

	private AccessTokensManager _AccessTokensManager = new AccessTokensManager();

	private LayerAccessesManager _LayerAccessesManager = new LayerAccessesManager();

	/// <summary>
	/// Keyed by server host description; the ServersAllowed setter replaces it with a new
	/// dictionary whose keys are cut at their first space.
	/// </summary>
	private Dictionary<string, bool> _ServersAllowed = new Dictionary<string, bool>();

	private bool _CORSEnabled = true;

	private SameSiteMode _SameSiteCookies = SameSiteMode.Strict;

	private bool _IsSameSiteNoneSecure = true;

	public const string m_AuthDllName = "SGCustomAuth.dll";

	private string _ServerTitle;

	/// <summary>
	/// Newest RowModifiedAt seen so far; each incremental reload asks the catalog for rows modified
	/// after it. It starts at DateTime.MinValue.
	/// </summary>
	private DateTime _LastCatalogSettingModifiedAt = DateTime.MinValue;

	private static bool _licenceValidated;

	private static DateTime _lastLicenseCheck;

	/// <summary>
	/// Created in the static constructor with capacity 1000; MachineCode returns its current text.
	/// </summary>
	private static StringBuilder _machineCode;

	private static bool _showLicenseWarning;

	private string _publicAccessUrl;

	private static JsonLocalizationEngine _localizationEngine;

	private Dictionary<string, ServiceLicenseDetails> _ServicesLicenseAllowed;

	/// <summary>
	/// Static, so it is shared by every instance; it records the last restart time acted on so that
	/// the same stored value does not trigger a second exit.
	/// </summary>
	private static DateTime m_LastRestartTime;

	private string _SGServicesSource;

	private const int DEFAULT_DAYS_TO_WARN_EXPIRATION = 5;

	/// <summary>
	/// The value -1 serves as "unset"; the FreeTBPConnMinutes and MinTBPConn getters replace
	/// anything below 1 with a default on first read.
	/// </summary>
	private int _FreeTBPConnMinutes = -1;

	private int _MinTBPConn = -1;

	private int _MaxFusersPerTBPInternal = -1;

	private int _MaxFusersPerTBP = -1;

	private bool _AllowDataSourcesAutoScan = true;

	[XmlIgnore]
	public LayersManager Layers => _LayersManager;

	[XmlIgnore]
	public UsersManager Users => _UsersManager;

	[XmlIgnore]
	public SitesManager Sites => _SitesManager;

	[XmlIgnore]
	public AliasesManager AliasToLayer => _AliasToLayer;

	[XmlIgnore]
	public ResourceToProjectsManager ResourceFolderToProjects => _ResourceFolderToProjects;

	[XmlIgnore]
	public AccessTokensManager AccessTokens => _AccessTokensManager;

	[XmlIgnore]
	public LayerAccessesManager LayerAccesses => _LayerAccessesManager;

	/// <summary>
	/// Serialized as the XML attribute "Version"; the constructor sets it to 1.
	/// </summary>
	[XmlAttribute(AttributeName = "Version")]
	[SettingsSGAttribute]
	public int SettingsVersion { get; set; }

	[SettingsSGAttribute(IsGlobal = true)]
	public string GlobalCacheVersion { get; set; }

	[SettingsSGAttribute]
	public int WMSJpegQuality { get; set; }

	[SettingsSGAttribute]
	public int WMSImageQuality { get; set; }

	[SettingsSGAttribute]
	public int WMSMaximumImageSize { get; set; }

	public bool DisableCacheForFeatureLayersOnFileSystem { get; set; }

	public bool DisableCacheForFeatureLayersOnExternalDB { get; set; }

	/// <summary>
	/// Before license data arrives, lookups of the six known service names find an entry marked
	/// expired and not enabled rather than a missing key. Instance overwrites the whole map with
	/// the license's Services on every access.
	/// </summary>
	public Dictionary<string, ServiceLicenseDetails> ServicesLicenseAllowed
	{
		get
		{
			if (_ServicesLicenseAllowed == null)
			{
				_ServicesLicenseAllowed = new Dictionary<string, ServiceLicenseDetails>
				{
					{
						"DirectConnect",
						new ServiceLicenseDetails
						{
							Name = "DirectConnect",
							IsLicenseExpired = true,
							IsEnabledInLicense = false
						}
					},
					{
						"Terrain",
						new ServiceLicenseDetails
						{
							Name = "Terrain",
							IsLicenseExpired = true,
							IsEnabledInLicense = false
						}
					},
					{
						"Features",
						new ServiceLicenseDetails
						{
							Name = "Features",
							IsLicenseExpired = true,
							IsEnabledInLicense = false
						}
					},
					{
						"Maps",
						new ServiceLicenseDetails
						{
							Name = "Maps",
							IsLicenseExpired = true,
							IsEnabledInLicense = false
						}
					},
					{
						"3D",
						new ServiceLicenseDetails
						{
							Name = "3D",
							IsLicenseExpired = true,
							IsEnabledInLicense = false
						}
					},
					{
						"PointCloud",
						new ServiceLicenseDetails
						{
							Name = "PointCloud",
							IsLicenseExpired = true,
							IsEnabledInLicense = false
						}
					}
				};
			}
			return _ServicesLicenseAllowed;
		}
		set
		{
			_ServicesLicenseAllowed = value;
		}
	}

	/// <summary>
	/// Excluded from XML, but still marked SettingsSG, so it is read from and written to catalog
	/// rows.
	/// </summary>
	[SettingsSGAttribute]
	[XmlIgnore]
	public Dictionary<string, bool> ServersAllowed
	{
		get
		{
			return _ServersAllowed;
		}
		set
		{
			// A null value becomes an empty map. Each key is cut at its first space, so "HOST1
			// (primary)" is stored as "HOST1". When two keys reduce to the same text, the first
			// one met keeps its value.
			Dictionary<string, bool> dictionary = value;
			if (dictionary == null)
			{
				dictionary = new Dictionary<string, bool>();
			}
			Dictionary<string, bool> dictionary2 = new Dictionary<string, bool>();
			foreach (KeyValuePair<string, bool> item in dictionary)
			{
				string text = item.Key;
				if (item.Key.IndexOf(' ') > -1)
				{
					text = item.Key.Substring(0, item.Key.IndexOf(' '));
				}
				if (!dictionary2.ContainsKey(text))
				{
					dictionary2.Add(text, item.Value);
				}
			}
			_ServersAllowed = dictionary2;
		}
	}

	[SettingsSGAttribute]
	public List<string> KnownServerList { get; set; }

	/// <summary>
	/// Reading this property guarantees two entries, the lower-cased Names.SG and "sfs", each
	/// mapped to the localized default namespace text. Entries that already exist are left
	/// unchanged.
	/// </summary>
	[SettingsSGAttribute]
	public SerializableStringDictionary<string> Namespaces
	{
		get
		{
			if (_namespaces == null)
			{
				_namespaces = new SerializableStringDictionary<string>();
			}
			if (!_namespaces.ContainsKey(Names.SG.ToLower()))
			{
				_namespaces.Add(Names.SG.ToLower(), IxvaTo.Common.Localization.Localization.L._("Settings_DefaultNamespace"));
			}
			if (!_namespaces.ContainsKey("sfs"))
			{
				_namespaces.Add("sfs", IxvaTo.Common.Localization.Localization.L._("Settings_DefaultNamespace"));
			}
			return _namespaces;
		}
		set
		{
			_namespaces = value;
		}
	}

	[XmlIgnore]
	public Dictionary<string, SiteSettings> SettingsBySites { get; set; }

	/// <summary>
	/// Resolves a layer in order: a purely numeric name is looked up as a layer id; otherwise
	/// trailing digits after SpecialDisplayChar are used as the id. When neither yields a layer,
	/// the alias lookup runs. An empty or null name returns null.
	/// </summary>
	public Layer GetLayer(ServerSite site, string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return null;
		}
		if (int.TryParse(name, out var result))
		{
			Layer layer = Layers[result.ToString()];
			if (layer != null)
			{
				return layer;
			}
		}
		else
		{
			// The pattern builds a character class from SpecialDisplayChar and captures the digits
			// at the end, allowing trailing whitespace; for a name ending in that character
			// followed by "42 ", group 1 is "42".
			Match match = Regex.Match(name, $".*[{SpatialItem.SpecialDisplayChar}]([0-9]+)\\s*$");
			if (match.Success)
			{
				string id = match.Groups[1].Value;
				Layer layer2 = Layers[id];
				if (layer2 != null)
				{
					return layer2;
				}
			}
		}
		return GetLayerByAlias(site, name);
	}

	/// <summary>
	/// Ends the process with exit code 0.
	/// </summary>
	public void RestartServer()
	{
		Environment.Exit(0);
	}

	/// <summary>
	/// Tries the lower-cased bare alias first and then the site-qualified form from GetAliasString.
	/// The first key found in AliasToLayer gives a layer id for Layers. When that yields no layer,
	/// it repeats the lookup directly by bare alias and then by site-qualified alias.
	/// </summary>
	public Layer GetLayerByAlias(ServerSite site, string alias)
	{
		Layer result = null;
		string text = null;
		string text2 = alias.ToLower();
		string arg = GetAliasString(site, alias)?.ToLower() ?? "";
		string text3 = null;
		if (AliasToLayer.IsKeyExist(text2))
		{
			text3 = text2;
		}
		else if (AliasToLayer.IsKeyExist(arg))
		{
			text3 = arg;
		}
		if (!string.IsNullOrEmpty(text3))
		{
			text = AliasToLayer[text3.ToLower()].ToString();
			if (!string.IsNullOrEmpty(text))
			{
				result = Layers[text];
			}
		}
		if (result != null)
		{
			return result;
		}
		text = AliasToLayer[alias.ToLower()].ToString();
		if (text == null)
		{
			string aliasString = GetAliasString(site, alias);
			text = AliasToLayer[aliasString].ToString();
		}
		if (text != null)
		{
			result = Layers[text];
		}
		return result;
	}

	/// <summary>
	/// Builds "site:alias" in lower case; for example site "North" and alias "Roads" give
	/// "north:roads", and a null site gives ":roads".
	/// </summary>
	public static string GetAliasString(ServerSite site, string alias)
	{
		return $"{site?.Name}:{alias}".ToLower();
	}

	[SettingsSGAttribute]
	public string PublicAccessUrl
	{
		get
		{
			if (!string.IsNullOrEmpty(_publicAccessUrl))
			{
				return _publicAccessUrl;
			}
			_publicAccessUrl = SGConfigurationManager.AppSettings["PublicUrl"]?.Trim();
			if (string.IsNullOrEmpty(_publicAccessUrl))
			{
				_publicAccessUrl = "http://" + Environment.MachineName;
			}
			return _publicAccessUrl;
		}
		set
		{
			_publicAccessUrl = SGConfigurationManager.AppSettings["PublicUrl"]?.Trim();
			if (string.IsNullOrEmpty(_publicAccessUrl))
			{
				_publicAccessUrl = value;
			}
		}
	}

	[SettingsSGAttribute]
	public bool FadeDisabled { get; set; }

	[SettingsSGAttribute]
	public string ServerName { get; set; }

	[SettingsSGAttribute(IsGlobal = true)]
	public string Language { get; set; }

	/// <summary>
	/// An empty title reads as the localized default text, but that default is not stored in the
	/// field.
	/// </summary>
	[SettingsSGAttribute]
	public string ServerTitle
	{
		get
		{
			if (string.IsNullOrEmpty(_ServerTitle))
			{
				return IxvaTo.Common.Localization.Localization.L._("Settings_ServerTitleDefault");
			}
			return _ServerTitle;
		}
		set
		{
			_ServerTitle = value;
		}
	}

	/// <summary>
	/// Computed once, when empty: the folder that contains the catalog DB file under
	/// SharedDataPath, converted to a UNC path when it is local, with "DynamicCache" appended. On
	/// any exception it uses the relative path "SG" plus "DynamicCache" and logs the error.
	/// </summary>
	[SettingsSGAttribute]
	public string DataLocation
	{
		get
		{
			if (string.IsNullOrEmpty(_dataLocation))
			{
				string text = "";
				try
				{
					text = Path.Combine(SGConfigurationManager.AppSettings["SharedDataPath"], Methods.GetCatalogDBFileName());
					// Drops the file name so that the path names the folder that holds the catalog
					// DB file.
					if (Directory.GetParent(text) != null)
					{
						text = Directory.GetParent(text).FullName;
					}
					Uri uri = new Uri(text);
					if (!uri.IsUnc)
					{
						text = UNCHelper.ConvertPathToUNC(text);
					}
					text = Path.Combine(text, "DynamicCache");
				}
				catch (Exception err)
				{
					text = "SG";
					text = Path.Combine(text, "DynamicCache");
					Logger.Error("Failed to find base cache folder", err);
				}
				_dataLocation = text;
			}
			return _dataLocation;
		}
		set
		{
			_dataLocation = value;
		}
	}

	[SettingsSGAttribute]
	public int ArcSDEMaxConnections { get; set; }

	/// <summary>
	/// The version of the executing assembly, read on each access.
	/// </summary>
	[XmlIgnore]
	public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

	public static string MachineCode => _machineCode.ToString();

	public static bool ShowLicenseWarning => _showLicenseWarning;

	[XmlIgnore]
	public long MaxClusterActiveUsers { get; set; }

	/// <summary>
	/// Takes the larger of the server and cluster session totals, then caps it at the licensed
	/// maximum; for example server 3, cluster 7 and max 5 give 5.
	/// </summary>
	[XmlIgnore]
	public long CurrentClusterActiveUsers
	{
		get
		{
			long val = Math.Max(ConcurrentUsersManager.CurrentServerTotalSession, ConcurrentUsersManager.CurrentClusterTotalSession);
			return Math.Min(MaxClusterActiveUsers, val);
		}
	}

	/// <summary>
	/// With no resolvable site the id becomes 0, which the overload turns into a count of 0.
	/// </summary>
	public long GetCurrentSiteActiveUsers(HttpContext context)
	{
		ServerSite currentServerSite = GetCurrentServerSite(context);
		return GetCurrentSiteActiveUsers(currentServerSite?.CatalogItem.Id ?? 0);
	}

	/// <summary>
	/// Counts the session keys stored for this site in the cluster-wide map. The lookup runs under
	/// _sync. Id 0 or a site with no entry gives 0.
	/// </summary>
	public long GetCurrentSiteActiveUsers(long siteId)
	{
		if (siteId == 0L)
		{
			return 0L;
		}
		ConcurrentDictionary<string, byte> value;
		lock (_sync)
		{
			ConcurrentUsersManager.CurrentClusterTotalSessionsPerSite.TryGetValue(siteId.ToString(), out value);
		}
		if (value != null)
		{
			return value.Count;
		}
		return 0L;
	}

	/// <summary>
	/// The displayed cluster count is never below the site count: with cluster 4, site 6 and max 10
	/// it shows 6. It is still capped by the license maximum.
	/// </summary>
	public long GetCurrentClusterSessionsForDisplay(HttpContext context)
	{
		long val = GetCurrentSiteActiveUsers(context);
		long val2 = CurrentClusterActiveUsers;
		long val3 = Math.Max(val2, val);
		return Math.Min(MaxClusterActiveUsers, val3);
	}

	/// <summary>
	/// Takes the smallest of the cluster display value, the site count and the license maximum;
	/// with the numbers above it gives 6, or 5 if the maximum is 5.
	/// </summary>
	public long GetCurrentSiteSessionsForDisplay(HttpContext context)
	{
		long currentClusterSessionsForDisplay = GetCurrentClusterSessionsForDisplay(context);
		long currentSiteActiveUsers = GetCurrentSiteActiveUsers(context);
		return Math.Min(MaxClusterActiveUsers, Math.Min(currentClusterSessionsForDisplay, currentSiteActiveUsers));
	}

	/// <summary>
	/// Reads the cluster setting's protected GlobalSessions JSON, unprotects it and deserializes
	/// it. It counts the servers whose LastUpdatedDt falls within the last two minutes in UTC.
	/// Missing data or any exception gives 1. A list in which every server is older than two
	/// minutes gives 0.
	/// </summary>
	public int GetActiveClusterServersCount()
	{
		try
		{
			ClusterSetting clusterSetting = CatalogAPI.Instance.GetClusterSetting();
			if (string.IsNullOrEmpty(clusterSetting?.GlobalSessions))
			{
				return 1;
			}
			GlobalSessions globalSessions = (GlobalSessions)JsonConvert.DeserializeObject(CatalogAPI.Unprotect(clusterSetting.GlobalSessions), typeof(GlobalSessions));
			if (globalSessions?.Servers == null || globalSessions.Servers.Count == 0)
			{
				return 1;
			}
			DateTime now = DateTime.UtcNow;
			return globalSessions.Servers.Count((KeyValuePair<string, ServerDetails> kv) => (now - kv.Value.LastUpdatedDt).TotalMinutes <= 2.0);
		}
		catch (Exception)
		{
			return 1;
		}
	}

	/// <summary>
	/// Except on Mono, reads the current global license and throws LicenseException when it is
	/// invalid, before any instance is created. After Load has created the instance, every access
	/// copies the license's services, type, serial, expiry, session limit and flags onto it.
	/// </summary>
	public static SFSSettings Instance
	{
		get
		{
			GlobalLicense globalLicense = null;
			if (!PlatformHelper.IsRunningOnMono())
			{
				globalLicense = SGLicenseManager.Instance.CurrentSettings;
				if (!globalLicense.IsValid)
				{
					throw new LicenseException(globalLicense.ErrorMessage);
				}
			}
			if (_instance == null)
			{
				Load();
			}
			if (globalLicense != null)
			{
				_instance.ServicesLicenseAllowed = globalLicense.Services;
				_instance.LicenseType = globalLicense.LicenseType;
				_instance.LicenseSerial = globalLicense.LicenseSerial;
				_instance.LicenseExpire = globalLicense.ExpireDt;
				_instance.MaxClusterActiveUsers = globalLicense.MaxSessions;
				_instance.ExpireWarnDays = globalLicense.ExpireWarnDays;
				_instance.IsTefPlusAllowed = globalLicense.IsTefPlusAllowed;
				_instance.IsPublicProjectAllowed = globalLicense.IsPublicProjectAllowed;
				// The value -1 marks an "unlimited" license type (compared case-insensitively).
				// Otherwise it is floor(days until expiry + 1): expiry 2.5 days away gives 3, and
				// expiry 0.5 days past gives 0.
				_instance.ExpireLicenseDaysLeft = -1;
				if (_instance.LicenseType.ToLower() != "unlimited")
				{
					_instance.ExpireLicenseDaysLeft = (int)Math.Floor((_instance.LicenseExpire - DateTime.Now).TotalDays + 1.0);
				}
			}
			return _instance;
		}
	}

	public WindowsAuthenticationPermissionSettings WindowsAuthenticationPermissions { get; set; }

	public int EncryptionMode { get; set; }

	[SettingsSGAttribute]
	public bool CORSEnabled
	{
		get
		{
			return _CORSEnabled;
		}
		set
		{
			_CORSEnabled = value;
		}
	}

	[SettingsSGAttribute]
	public SameSiteMode SameSiteCookies
	{
		get
		{
			return _SameSiteCookies;
		}
		set
		{
			_SameSiteCookies = value;
		}
	}

	[SettingsSGAttribute]
	public bool IsSameSiteNoneSecure
	{
		get
		{
			return _IsSameSiteNoneSecure;
		}
		set
		{
			_IsSameSiteNoneSecure = value;
		}
	}

	/// <summary>
	/// These defaults stay in place only until LoadCatalogSettings overwrites matching properties
	/// from catalog rows. EncryptionMode is 1, except on Mono where it is 0.
	/// </summary>
	public SFSSettings()
	{
		WindowsAuthenticationPermissions = new WindowsAuthenticationPermissionSettings();
		ServerName = Names.SG;
		ServerTitle = IxvaTo.Common.Localization.Localization.L._("Settings_ServerTitleDefault");
		KnownServerList = new List<string>();
		WMSImageQuality = 90;
		WMSJpegQuality = 75;
		WMSMaximumImageSize = 2048;
		ArcSDEMaxConnections = 6;
		SettingsVersion = 1;
		EncryptionMode = ((!PlatformHelper.IsRunningOnMono()) ? 1 : 0);
	}

	/// <summary>
	/// Runs before any member is used: it builds the local file name, the lock object, the
	/// license-check time and the machine code buffer, and registers the native directory.
	/// </summary>
	static SFSSettings()
	{
		LOCAL_SETTINGS_FILE_NAME = "sfsconfiguration" + (PlatformHelper.IsRunningOnMono() ? ".mono" : string.Empty) + ".local.config";
		_sync = new object();
		_lastLicenseCheck = DateTime.MinValue;
		_machineCode = new StringBuilder(1000);
		NativeHelper.RegisterNativeDirectory();
	}

	/// <summary>
	/// Does nothing until ServerStartedAt is set. It exits the process when the stored restart time
	/// is later than this server's start and differs from the last time acted on. For example, with
	/// a start at 10:00, a stored 10:05 exits and a stored 09:55 is ignored. Failures are logged
	/// with HostDescription.
	/// </summary>
	private void CheckForRestartServer()
	{
		try
		{
			if (ServerStartedAt == DateTime.MinValue)
			{
				return;
			}
			DateTime? restartServerTime = RestartServerTime;
			if (restartServerTime.HasValue && restartServerTime != m_LastRestartTime && restartServerTime.Value > ServerStartedAt)
			{
				m_LastRestartTime = restartServerTime.Value;
				Logger.Info(IxvaTo.Common.Localization.Localization.L._("SFSSettings_RestartRequested"));
				Environment.Exit(0);
			}
		}
		catch (Exception err)
		{
			Logger.Error("Failed to restart server " + HostDescription, err);
		}
	}

	public void LoadAllSettings()
	{
		LoadCatalogSettings(fullLoading: true);
	}

	/// <summary>
	/// The first full load runs synchronously on the caller's thread; after that a background loop
	/// reloads changed rows every five seconds and never stops. Each call starts another loop.
	/// </summary>
	public void StartCatalogSettingsUpdaterTask()
	{
		LoadCatalogSettings(fullLoading: true);
		Task.Run(delegate
		{
			while (true)
			{
				Thread.Sleep(5000);
				LoadCatalogSettings();
			}
		});
	}

	/// <summary>
	/// A full load reads every row; an incremental load reads rows modified after
	/// _LastCatalogSettingModifiedAt. The steps are language, global properties, site settings,
	/// timestamp, restart check and task manager. Any exception is logged and swallowed, so the
	/// loop keeps running and earlier values stay.
	/// </summary>
	private void LoadCatalogSettings(bool fullLoading = false)
	{
		try
		{
			List<Settings> list = (fullLoading ? CatalogAPI.Instance.GetAllSettings() : CatalogAPI.Instance.GetModifiedSettings(_LastCatalogSettingModifiedAt));
			// Keys are compared case-insensitively, so two rows whose keys differ only in case
			// make ToDictionary throw, and the outer catch skips the whole pass.
			Dictionary<string, Settings> globalSettings = list.Where((Settings x) => x.IsGlobalSetting).ToDictionary((Settings y) => y.Key, StringComparer.OrdinalIgnoreCase);
			Dictionary<string, Dictionary<string, Settings>> dictionary = (from x in list
				where !x.IsGlobalSetting
				group x by x.Site.Name).ToDictionary(z => z.Key, z => z.ToDictionary(zz => zz.Key, zz => zz, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
			// Applied only when InitializeLocalizationEngine has supplied an engine and a global
			// "Language" row is present. A culture name that fails falls back to en-US.
			if (_localizationEngine != null && globalSettings.ContainsKey("Language"))
			{
				string text = globalSettings["Language"].Value?.ToString();
				if (!string.IsNullOrEmpty(text))
				{
					try
					{
						CultureInfo culture = new CultureInfo(text);
						IxvaTo.Common.Localization.Localization.Set(_localizationEngine.ForCulture(culture));
						Logger.Debug("Localization updated to language: " + text);
					}
					catch (Exception err2)
					{
						Logger.Error("Failed to set localization for language '" + text + "': " + err2.Message);
						try
						{
							CultureInfo culture2 = new CultureInfo("en-US");
							IxvaTo.Common.Localization.Localization.Set(_localizationEngine.ForCulture(culture2));
							Logger.Debug("Localization set to fallback language: en-US");
						}
						catch (Exception err3)
						{
							Logger.Error("Failed to set fallback localization: " + err3.Message);
						}
					}
				}
			}
			// Covers public and non-public SettingsSG properties, such as the protected
			// RestartServerTime. The stored Value object is passed directly to SetValue, so its
			// runtime type must suit the property; otherwise SetValue throws and the pass ends in
			// the outer catch.
			IEnumerable<PropertyInfo> enumerable = from prop in typeof(SFSSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				where prop.IsDefined(typeof(SettingsSGAttribute), inherit: false)
				select prop;
			using (IEnumerator<PropertyInfo> enumerator = enumerable.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					PropertyInfo property = enumerator.Current;
					// The property is looked up again on the runtime type, so a derived type's
					// property of the same name is the one set.
					PropertyInfo property2 = GetType().GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (globalSettings.ContainsKey(property.Name))
					{
						object value = globalSettings[property.Name].Value;
						property2.SetValue(this, value, null);
					}
				}
			}
			List<CatalogSite> sitesFromDB = CatalogAPI.Instance.GetSites();
			Dictionary<string, SiteSettings> settingsBySites = null;
			// A full load rebuilds the site map from the sites in the DB, using lower-cased names,
			// and reads three boolean keys directly from that site's rows.
			if (fullLoading)
			{
				settingsBySites = new Dictionary<string, SiteSettings>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
				using IEnumerator<string> enumerator3 = sitesFromDB.Select((CatalogSite x) => x.Name?.ToLower()).Where((string x) => x != null).GetEnumerator();
				while (enumerator3.MoveNext())
				{
					string site = enumerator3.Current;
					SiteSettings siteSettings = new SiteSettings();
					List<Settings> siteSetts = list.Where((Settings s) => s?.Site?.Name != null && s.Site.Name.ToLower() == site).ToList();
					// Compares the key case-sensitively and uses the first matching row; a missing
					// or non-boolean value gives false.
					bool GetBoolValue(string key)
					{
						if (!bool.TryParse((from x in siteSetts
							where x.Key == key
							select x.Value).FirstOrDefault()?.ToString(), out var result))
						{
							return false;
						}
						return result;
					}
					if (siteSetts.Count > 0)
					{
						siteSettings.EnableLayerCategories = GetBoolValue("EnableLayerCategories");
						siteSettings.IsDracoCompression = GetBoolValue("IsDracoCompression");
						siteSettings.EnableLayerCategoriesForGuests = GetBoolValue("EnableLayerCategoriesForGuests");
					}
					settingsBySites.Add(site, siteSettings);
				}
			}
			else
			{
				// An incremental load copies the current map, keeping values not re-read, then
				// removes sites that are gone from the DB and adds new DB sites with default
				// SiteSettings.
				settingsBySites = new Dictionary<string, SiteSettings>(SettingsBySites, (IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
				(from x in settingsBySites.Keys
					where !sitesFromDB.Exists((CatalogSite y) => y.Name.ToLower() == x)
					select x into z
					select z).ToList().ForEach((string x) => settingsBySites.Remove(x));
				(from x in sitesFromDB
					where !settingsBySites.ContainsKey(x.Name)
					select x into y
					select y.Name.ToLower()).ToList().ForEach((string x) => settingsBySites.Add(x, new SiteSettings()));
			}
			// Applies this pass's per-site rows (all rows on a full load, changed rows on an
			// incremental one) to each SiteSettings by property name.
			enumerable = from prop in typeof(SiteSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				where prop.IsDefined(typeof(SettingsSGAttribute), inherit: false)
				select prop;
			foreach (KeyValuePair<string, SiteSettings> settingsKv in settingsBySites)
			{
				using IEnumerator<PropertyInfo> enumerator5 = enumerable.GetEnumerator();
				while (enumerator5.MoveNext())
				{
					PropertyInfo property = enumerator5.Current;
					PropertyInfo property3 = settingsKv.Value.GetType().GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (dictionary.ContainsKey(settingsKv.Key) && dictionary[settingsKv.Key].ContainsKey(property.Name))
					{
						object value2 = dictionary[settingsKv.Key][property.Name].Value;
						property3.SetValue(settingsKv.Value, value2, null);
					}
				}
			}
			// The next incremental query starts from the newest row time seen. With no timestamps,
			// including when nothing changed, it keeps the previous value.
			_LastCatalogSettingModifiedAt = (list.Any((Settings x) => x.RowModifiedAt.HasValue) ? list.Max((Settings x) => x.RowModifiedAt).Value : _LastCatalogSettingModifiedAt);
			// The map is replaced as a whole, so readers see either the previous map or the new
			// one, never a map half filled.
			SettingsBySites = settingsBySites;
			CheckForRestartServer();
			// During the first full load started by ReadGlobalSettings, _instance is still null,
			// so the catalog task manager is neither started nor stopped until a later reload.
			if (_instance != null)
			{
				if (AllowDataSourcesAutoScan && IsCurrentServerAllowed())
				{
					CatalogAPI.Instance.StartCatalogTaskManager();
				}
				else
				{
					CatalogAPI.Instance.StopCatalogTaskManager();
				}
			}
		}
		catch (Exception ex)
		{
			Logger.Error(IxvaTo.Common.Localization.Localization.L._("Failed_Loading_Catalog_Settings"), ex);
		}
	}

	/// <summary>
	/// Runs under _sync so that concurrent saves do not interleave. Any failure is rethrown as a
	/// localized exception with the original as inner exception.
	/// </summary>
	public void Save(long siteId = -1L, string password = null)
	{
		lock (_sync)
		{
			try
			{
				SaveSettingsToCatalogDB(siteId);
			}
			catch (Exception innerException)
			{
				throw new Exception(IxvaTo.Common.Localization.Localization.L._("SFSSettings_ErrorSavingConfig"), innerException);
			}
		}
	}

	/// <summary>
	/// Splits rows into new ones (list) and existing ones to update (list2), for every SettingsSG
	/// property of this class and of SiteSettings. Site rows are built for each DB site that also
	/// appears in SettingsBySites. Every new row is added whatever siteId is; siteId only narrows
	/// which existing site rows get updated.
	/// </summary>
	private void SaveSettingsToCatalogDB(long siteId)
	{
		List<Settings> list = new List<Settings>();
		List<Settings> list2 = new List<Settings>();
		// Existing global rows are keyed by their exact Key; duplicate keys make ToDictionary
		// throw.
		Dictionary<string, Settings> dictionary = CatalogAPI.Instance.GetGlobalSettings().ToDictionary((Settings x) => x.Key, (Settings x) => x);
		IEnumerable<PropertyInfo> enumerable = typeof(SFSSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where((PropertyInfo prop) => prop.IsDefined(typeof(SettingsSGAttribute), inherit: false));
		foreach (PropertyInfo item in enumerable)
		{
			object value = this.GetType().GetProperty(item.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(this, null);
			if (dictionary.ContainsKey(item.Name))
			{
				Settings settings = dictionary[item.Name];
				settings.Value = value;
				list2.Add(settings);
				continue;
			}
			Settings settings2 = new Settings();
			CatalogSite site = null;
			settings2.Site = site;
			settings2.IsGlobalSetting = true;
			settings2.Key = item.Name;
			settings2.Value = value;
			list.Add(settings2);
		}
		List<CatalogSite> sites = CatalogAPI.Instance.GetSites();
		enumerable = typeof(SiteSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where((PropertyInfo prop) => prop.IsDefined(typeof(SettingsSGAttribute), inherit: false));
		foreach (CatalogSite catalogSite in sites)
		{
			// Uses SettingsBySites' own comparer, which is case-insensitive when
			// LoadCatalogSettings built the map.
			if (!SettingsBySites.ContainsKey(catalogSite.Name))
			{
				continue;
			}
			SiteSettings siteSettings = SettingsBySites[catalogSite.Name];
			Dictionary<string, Settings> dictionary2 = CatalogAPI.Instance.GetSettings(catalogSite).ToDictionary((Settings x) => x.Key, (Settings x) => x);
			foreach (PropertyInfo item2 in enumerable)
			{
				object value2 = siteSettings.GetType().GetProperty(item2.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(siteSettings, null);
				if (dictionary2.ContainsKey(item2.Name))
				{
					Settings settings3 = dictionary2[item2.Name];
					settings3.Value = value2;
					list2.Add(settings3);
				}
				else
				{
					Settings settings4 = new Settings();
					CatalogSite site = catalogSite;
					settings4.Site = site;
					settings4.Key = item2.Name;
					settings4.Value = value2;
					list.Add(settings4);
				}
			}
		}
		// A siteId of -1 updates existing rows for every site; siteId 7 updates only rows whose
		// Site.Id is 7. Existing global rows are updated in both cases.
		List<Settings> list3 = ((siteId != -1) ? list2.Where((Settings s) => s.Site != null && s.Site.Id == siteId && !s.IsGlobalSetting).ToList() : list2.Where((Settings s) => s.Site != null && !s.IsGlobalSetting).ToList());
		List<Settings> list4 = list2.Where((Settings s) => s.Site == null && s.IsGlobalSetting).ToList();
		// RowModifiedAt is set in UTC; it is the column LoadCatalogSettings tracks for its
		// incremental query.
		foreach (Settings item3 in list2)
		{
			item3.RowModifiedAt = DateTime.Now.ToUniversalTime();
		}
		foreach (Settings item4 in list4)
		{
			item4.RowModifiedAt = DateTime.Now.ToUniversalTime();
		}
		// New rows are added first, then site rows are updated, then global rows.
		CatalogAPI.Instance.AddSettings(list);
		CatalogAPI.Instance.UpdateSettings(list3);
		CatalogAPI.Instance.UpdateSettings(list4);
	}

	/// <summary>
	/// A null site is ignored. After the catalog initializes the site, the two category flags are
	/// copied from the server default site's settings. Any exception is swallowed, such as the site
	/// not yet being a key in SettingsBySites; because the condition uses the non-short-circuit
	/// &amp;, that indexer runs even when no default site exists.
	/// </summary>
	public void InitNewSite(CatalogSite site, bool makePasswordRandom = false)
	{
		if (site == null)
		{
			return;
		}
		CatalogAPI.Instance.InitNewSite(site, makePasswordRandom);
		ServerSite serverDefaultSite = Sites.ServerDefaultSite;
		try
		{
			if ((SettingsBySites[site.Name] != null) & (serverDefaultSite != null))
			{
				SettingsBySites[site.Name].EnableLayerCategories = SettingsBySites[serverDefaultSite.Name].EnableLayerCategories;
				SettingsBySites[site.Name].EnableLayerCategoriesForGuests = SettingsBySites[serverDefaultSite.Name].EnableLayerCategoriesForGuests;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Checks again under _sync, so only the first caller creates the instance. On failure it
	/// throws a plain Exception carrying Logger.ParseException's text and leaves _instance null, so
	/// the next access tries again.
	/// </summary>
	public static void Load(string password = null)
	{
		lock (_sync)
		{
			if (_instance != null)
			{
				return;
			}
			Logger.Debug("Init: SFSSettings.Instance started");
			try
			{
				SFSSettings instance = ReadGlobalSettings();
				Logger.Debug("Init: SFSSettings.Instance ended");
				_instance = instance;
			}
			catch (Exception ex)
			{
				throw new Exception(Logger.ParseException(ex));
			}
		}
	}

	/// <summary>
	/// The synchronous full load inside StartCatalogSettingsUpdaterTask runs first, so the
	/// four-entry GlobalSettings map holds the catalog values. That map is built once here and
	/// handed to the data adapters' static GlobalSettings.Settings. Reading ServicesLicenseAllowed
	/// creates the default service map.
	/// </summary>
	public static SFSSettings ReadGlobalSettings()
	{
		SFSSettings sFSSettings = new SFSSettings();
		sFSSettings.StartCatalogSettingsUpdaterTask();
		sFSSettings.GlobalSettings = new Dictionary<string, object>
		{
			{
				"ArcSDEMaxConnections",
				sFSSettings.ArcSDEMaxConnections
			},
			{
				"WMSJpegQuality",
				sFSSettings.WMSJpegQuality
			},
			{
				"WMSImageQuality",
				sFSSettings.WMSImageQuality
			},
			{
				"WMSMaximumImageSize",
				sFSSettings.WMSMaximumImageSize
			}
		};
		LanriDor.SFSDataAdapters.GlobalSettings.Settings = sFSSettings.GlobalSettings;
		_ = sFSSettings.ServicesLicenseAllowed;
		return sFSSettings;
	}

	/// <summary>
	/// LoadCatalogSettings skips language changes until this has supplied an engine.
	/// </summary>
	public static void InitializeLocalizationEngine(JsonLocalizationEngine localizationEngine)
	{
		_localizationEngine = localizationEngine;
	}

	/// <summary>
	/// A cache tree can be reused only when InternalID, CacheInvalidationTime and
	/// SuggestedBlockSize are all equal.
	/// </summary>
	private static bool CanReuseCacheTree(Layer layer, Layer layer2)
	{
		if (layer.InternalID == layer2.InternalID && layer.CacheInvalidationTime == layer2.CacheInvalidationTime)
		{
			return layer.SuggestedBlockSize == layer2.SuggestedBlockSize;
		}
		return false;
	}

	private static string GetLocalSettingsFileName()
	{
		return Path.Combine(GetLocalDirectory(), LOCAL_SETTINGS_FILE_NAME);
	}

	/// <summary>
	/// The directory of the executing assembly, with trailing slashes, backslashes and spaces
	/// removed.
	/// </summary>
	public static string GetLocalDirectory()
	{
		return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\', '/', ' ');
	}

	/// <summary>
	/// A null value resolves to Resources/SGServices.json next to the assembly and is cached; an
	/// empty string is kept as it is.
	/// </summary>
	[SettingsSGAttribute]
	public string SGServicesSource
	{
		get
		{
			if (_SGServicesSource == null)
			{
				_SGServicesSource = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "SGServices.json");
			}
			return _SGServicesSource;
		}
		set
		{
			_SGServicesSource = value;
		}
	}

	[SettingsSGAttribute]
	public bool EnableSGServices { get; set; }

	public string LicenseType { get; set; }

	public string LicenseSerial { get; set; }

	public DateTime LicenseExpire { get; set; }

	public int ExpireWarnDays { get; set; }

	public bool IsTefPlusAllowed { get; set; }

	public bool IsPublicProjectAllowed { get; set; }

	public int ExpireLicenseDaysLeft { get; set; }

	/// <summary>
	/// Built by ReadGlobalSettings with four entries that are shared with the data adapters.
	/// </summary>
	public Dictionary<string, object> GlobalSettings { get; set; }

	/// <summary>
	/// Any value below 1, including the initial -1, is replaced with 5 when read and stored, so a
	/// saved 0 reads back as 5.
	/// </summary>
	[SettingsSGAttribute]
	public int FreeTBPConnMinutes
	{
		get
		{
			if (_FreeTBPConnMinutes < 1)
			{
				_FreeTBPConnMinutes = 5;
			}
			return _FreeTBPConnMinutes;
		}
		set
		{
			_FreeTBPConnMinutes = value;
		}
	}

	/// <summary>
	/// Values below 1 are replaced with 2 when read, in the same way.
	/// </summary>
	[SettingsSGAttribute]
	public int MinTBPConn
	{
		get
		{
			if (_MinTBPConn < 1)
			{
				_MinTBPConn = 2;
			}
			return _MinTBPConn;
		}
		set
		{
			_MinTBPConn = value;
		}
	}

	/// <summary>
	/// The persisted backing value for MaxFusersPerTBP; it is protected but still marked
	/// SettingsSG, so reflection loads and saves it.
	/// </summary>
	[SettingsSGAttribute]
	protected int MaxFusersPerTBPInternal
	{
		get
		{
			return _MaxFusersPerTBPInternal;
		}
		set
		{
			_MaxFusersPerTBPInternal = value;
		}
	}

	/// <summary>
	/// Reads zero for any value that is not positive: -1 gives 0 and 8 gives 8. The setter writes
	/// both fields, so a negative value is still what gets saved.
	/// </summary>
	public int MaxFusersPerTBP
	{
		get
		{
			_MaxFusersPerTBP = ((MaxFusersPerTBPInternal > 0) ? MaxFusersPerTBPInternal : 0);
			return _MaxFusersPerTBP;
		}
		set
		{
			_MaxFusersPerTBP = value;
			MaxFusersPerTBPInternal = value;
		}
	}

	public void UpdateCacheFolderLocation()
	{
		SGSCacheManager.UpdateGlobalCacheFolder();
	}

	/// <summary>
	/// A global catalog value loaded by reflection and compared with ServerStartedAt in
	/// CheckForRestartServer.
	/// </summary>
	[SettingsSGAttribute]
	protected DateTime? RestartServerTime { get; set; }

	/// <summary>
	/// While it holds DateTime.MinValue, CheckForRestartServer does nothing.
	/// </summary>
	public DateTime ServerStartedAt { get; set; }

	/// <summary>
	/// Stores the current local time under "RestartServerTime". It updates the existing row when
	/// this instance already holds a value, and otherwise adds a row and sets the property. It
	/// returns null on success or the localized error text on failure.
	/// </summary>
	public string SendRestartServer()
	{
		try
		{
			string key = "RestartServerTime";
			DateTime now = DateTime.Now;
			if (RestartServerTime.HasValue)
			{
				Settings globalSetting = CatalogAPI.Instance.GetGlobalSetting(key);
				globalSetting.Value = now;
				CatalogAPI.Instance.UpdateSettings(new List<Settings>
				{
					globalSetting
				});
			}
			else
			{
				RestartServerTime = now;
				Settings item = new Settings
				{
					Key = key,
					Value = now
				};
				CatalogAPI.Instance.AddSettings(new List<Settings>
				{
					item
				});
			}
			return null;
		}
		catch (Exception err)
		{
			Logger.Error(IxvaTo.Common.Localization.Localization.L._("SFSSettings_FailedRestartServer"), err);
			return IxvaTo.Common.Localization.Localization.L._("SFSSettings_FailedRestartServer");
		}
	}

	public string HostDescription { get; set; }

	public string SerializationDirectory { get; set; }

	[SettingsSGAttribute]
	public bool AllowDataSourcesAutoScan
	{
		get
		{
			return _AllowDataSourcesAutoScan;
		}
		set
		{
			_AllowDataSourcesAutoScan = value;
		}
	}

	/// <summary>
	/// A null item counts as success and an unknown layer as failure. When the item's Type equals
	/// 65536, the cache directory is deleted outright. Otherwise, unless noDBUpdate is set, the
	/// catalog cache path index is incremented and copied to the item before the old folder is
	/// invalidated. Errors are logged with the folder and give false.
	/// </summary>
	public bool ClearLayerCache(SpatialItem item, bool noDBUpdate = false)
	{
		if (item == null)
		{
			return true;
		}
		string folder = "";
		try
		{
			Layer layer = Layers[((Entity)item).Id.ToString()];
			if (layer == null)
			{
				return false;
			}
			if ((int)item.Type == 65536)
			{
				if (Directory.Exists(layer.CacheFullPath))
				{
					Directory.Delete(layer.CacheFullPath, recursive: true);
				}
				return true;
			}
			folder = layer.CacheFullPath;
			if (!noDBUpdate)
			{
				layer.CatalogItem.IncrementCachePath();
				item.CacheCurrentIndex = layer.CatalogItem.CacheCurrentIndex;
			}
			layer.InvalidateCache(folder);
			return true;
		}
		catch (Exception err)
		{
			Logger.Error($"Failed to delete cache folder for layer: {item.CatalogIDDescription}, cache path: {folder}", err);
			return false;
		}
	}

	/// <summary>
	/// A server with no entry in ServersAllowed is allowed; a listed server uses its stored flag.
	/// The lookup uses the dictionary's default comparer, which is case-sensitive.
	/// </summary>
	public bool IsCurrentServerAllowed()
	{
		string serverHostDesc = CatalogAPI.Instance.ServerHostDesc;
		if (ServersAllowed.ContainsKey(serverHostDesc))
		{
			return ServersAllowed[serverHostDesc];
		}
		return true;
	}

	/// <summary>
	/// Uses the identity name exactly as given, with no lower-casing, as the Users key.
	/// </summary>
	public bool IsIdentityExistInSG(HttpContext context)
	{
		return Users[context.User.Identity.Name] != null;
	}

	/// <summary>
	/// Checks run in order: user active, then a super-admin bypass of the group and site checks,
	/// then group active, then site active. The first failure sets the reason.
	/// </summary>
	public bool IsUserActive(User sgUser, out LoginFailReason loginFailReason)
	{
		loginFailReason = LoginFailReason.None;
		if (!sgUser.CatalogItem.IsActive)
		{
			loginFailReason = LoginFailReason.UserNotActive;
			return false;
		}
		if (sgUser.CatalogItem.Permission.GetPermissionType() == UserPermissionType.SuperAdmin)
		{
			return true;
		}
		if (!sgUser.CatalogItem._Group.IsActive)
		{
			loginFailReason = LoginFailReason.GroupNotActive;
			return false;
		}
		if (!sgUser.CatalogItem.Site.IsActive)
		{
			loginFailReason = LoginFailReason.SiteNotActive;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Super admins never expire. Otherwise the user, group and site expiry dates are checked in
	/// that order, and the first one expired sets the reason.
	/// </summary>
	public bool IsUserDateExpired(User sgUser, out LoginFailReason loginFailReason)
	{
		loginFailReason = LoginFailReason.None;
		if (sgUser.CatalogItem.Permission.GetPermissionType() == UserPermissionType.SuperAdmin)
		{
			return false;
		}
		if (IsDateExpired(sgUser.CatalogItem.ExpireDate))
		{
			loginFailReason = LoginFailReason.UserExpired;
			return true;
		}
		if (IsDateExpired(sgUser.CatalogItem._Group.ExpireDate))
		{
			loginFailReason = LoginFailReason.GroupExpired;
			return true;
		}
		if (IsDateExpired(sgUser.CatalogItem.Site.ExpireDate))
		{
			loginFailReason = LoginFailReason.SiteExpired;
			return true;
		}
		return false;
	}

	/// <summary>
	/// A date of DateTime.MinValue means no expiry. A date counts as expired only before yesterday
	/// in UTC, and only the date part matters: if today in UTC is the 10th, the 9th is still valid
	/// and the 8th has expired.
	/// </summary>
	public bool IsDateExpired(DateTime utcDateTime)
	{
		if (utcDateTime.Date > DateTime.MinValue.Date)
		{
			return utcDateTime.Date < DateTime.UtcNow.Date.AddDays(-1.0);
		}
		return false;
	}

	/// <summary>
	/// The identity name is used as the Users key without lower-casing, unlike the string overload.
	/// </summary>
	public User GetSGUser(HttpContext context)
	{
		IPrincipal user = context.User;
		if (IsIdentityExists(context))
		{
			return Users[user.Identity.Name];
		}
		return null;
	}

	/// <summary>
	/// Lower-cases the key before the Users lookup; null or empty gives null.
	/// </summary>
	public User GetSGUser(string siteUserString)
	{
		if (string.IsNullOrEmpty(siteUserString))
		{
			return null;
		}
		string text = siteUserString.ToLower();
		return Users[text];
	}

	/// <summary>
	/// True only when a principal, an identity and a non-empty name are all present.
	/// </summary>
	public bool IsIdentityExists(HttpContext context)
	{
		IPrincipal user = context.User;
		if (user != null && user.Identity != null)
		{
			return !string.IsNullOrEmpty(user.Identity.Name);
		}
		return false;
	}

	public string GetPublicSiteAccessUrl(string siteName, string permanentToken = null)
	{
		string text = PublicAccessUrl;
		if (!string.IsNullOrEmpty(siteName))
		{
			text = text + "/" + siteName;
		}
		if (!string.IsNullOrEmpty(permanentToken))
		{
			text = text + "/" + permanentToken;
		}
		return text;
	}

	/// <summary>
	/// Lower-cases the name before the Sites lookup; null or empty gives null.
	/// </summary>
	public ServerSite GetServerSite(string siteName)
	{
		if (string.IsNullOrEmpty(siteName))
		{
			return null;
		}
		string text = siteName.ToLower();
		return Sites[text];
	}

	/// <summary>
	/// Resolves the request user once and keeps the permitted layers in their original order.
	/// </summary>
	public List<SpatialItem> AuthorizeLayersAccess(LayerAccessType accessType, List<SpatialItem> layers, HttpContext context, bool forStreaming)
	{
		_ = GetServerSite(context.Items["site"].ToString());
		User sGUser = GetSGUser(context);
		List<SpatialItem> result = new List<SpatialItem>();
		foreach (SpatialItem item in layers)
		{
			if (IsLayerAllowed(context, accessType, item, sGUser, forStreaming))
			{
				result.Add(item);
			}
		}
		return result;
	}

	public bool IsLayerAllowed(HttpContext context, LayerAccessType accessType, SpatialItem spatialItem, bool forStreaming)
	{
		User user = GetSGUser(context);
		return IsLayerAllowed(context, accessType, spatialItem, user, forStreaming);
	}

	/// <summary>
	/// Rules apply in order: requests with the SLMC cookie need write access to read;
	/// public-project requests read only layers whose read publish level is All; super admins may
	/// read Private layers only when not streaming, may not write Private layers, and may do
	/// anything else. Otherwise the layer owner must be active and unexpired, publish level All
	/// grants access, and only a known user's own permissions decide the rest.
	/// </summary>
	public bool IsLayerAllowed(HttpContext context, LayerAccessType accessType, SpatialItem spatialItem, User user, bool forStreaming)
	{
		if (spatialItem == null)
		{
			return false;
		}
		// The nested call passes Write, so it cannot reach this check again.
		if (accessType == LayerAccessType.Read && IsSLMCRequest(context) && !IsLayerAllowed(context, LayerAccessType.Write, spatialItem, user, forStreaming))
		{
			return false;
		}
		if (IsLayerUnderPublicProject(context, spatialItem) && accessType == LayerAccessType.Read && spatialItem.PublishLevelRead.GetPublishLevelType() != PublishLevelType.All)
		{
			return false;
		}
		if (user != null && user.CatalogItem.Permission.GetPermissionType() == UserPermissionType.SuperAdmin)
		{
			if (accessType == LayerAccessType.Read && spatialItem.PublishLevelRead.GetPublishLevelType() == PublishLevelType.Private)
			{
				return !forStreaming;
			}
			if (accessType == LayerAccessType.Write && spatialItem.PublishLevelWrite.GetPublishLevelType() == PublishLevelType.Private)
			{
				return false;
			}
			return true;
		}
		// The owner's account state is checked, so an inactive or expired owner hides the layer
		// from everyone except super admins.
		User user2 = Users[spatialItem.ItemUser.SiteUserString];
		LoginFailReason loginFailReason;
		if (!IsUserActive(user2, out loginFailReason) || IsUserDateExpired(user2, out loginFailReason))
		{
			return false;
		}
		if (accessType == LayerAccessType.Read && spatialItem.PublishLevelRead.GetPublishLevelType() == PublishLevelType.All)
		{
			return true;
		}
		if (accessType == LayerAccessType.Write && spatialItem.PublishLevelWrite.GetPublishLevelType() == PublishLevelType.All)
		{
			return true;
		}
		if (user != null)
		{
			if (accessType == LayerAccessType.Read)
			{
				return user.IsItemReadAllowed(spatialItem, forStreaming);
			}
			if (accessType == LayerAccessType.Write)
			{
				return user.IsItemWriteAllowed(spatialItem);
			}
		}
		return false;
	}

	/// <summary>
	/// True only when the "PRID" cookie equals "SLMC" exactly, case included.
	/// </summary>
	private bool IsSLMCRequest(HttpContext context)
	{
		if (context.Request.Cookies.TryGetValue("PRID", out var value))
		{
			return value == "SLMC";
		}
		return false;
	}

	/// <summary>
	/// A null context gives a null name and so a null site. The name is not lower-cased here,
	/// unlike GetServerSite.
	/// </summary>
	public ServerSite GetCurrentServerSite(HttpContext context)
	{
		return GetCurrentServerSiteByName(context?.Items["site"].ToString());
	}

	public ServerSite GetCurrentServerSiteByName(string currentSiteName)
	{
		if (string.IsNullOrEmpty(currentSiteName))
		{
			return null;
		}
		return Sites[currentSiteName];
	}

	/// <summary>
	/// Resolves the admin through the catalog, then returns the cached User for that admin's site
	/// user string.
	/// </summary>
	public User GetAdminUser(string username)
	{
		if (username == null)
		{
			return null;
		}
		CatalogUser adminUser = CatalogAPI.Instance.GetAdminUser(username);
		if (adminUser != null)
		{
			return Users[adminUser.SiteUserString];
		}
		return null;
	}

	/// <summary>
	/// DateTime.MinValue gives false with 0 days. Otherwise it uses floor(days left in UTC + 1), so
	/// 0.2 days left gives 1.
	/// </summary>
	public bool TryParseDaysToExpire(DateTime expireDate, out int days)
	{
		days = 0;
		if (expireDate <= DateTime.MinValue)
		{
			return false;
		}
		days = (int)Math.Floor((expireDate - DateTime.Now.ToUniversalTime()).TotalDays + 1.0);
		return true;
	}

	/// <summary>
	/// True for 5 or fewer days, including zero and negative counts.
	/// </summary>
	public bool IsMinDaysToWarnExpiration(int days)
	{
		return days <= 5;
	}

	/// <summary>
	/// For example, site "North" and username "Admin1" give "north:admin1".
	/// </summary>
	public string BuildSiteUserString(string site, string username)
	{
		return $"{site}:{username}".ToLower();
	}

	public bool UserExists(string siteUserString)
	{
		return Users[siteUserString] != null;
	}

	/// <summary>
	/// Tries the site-qualified key first, then the bare username, but accepts that match only for
	/// a cloud user, and finally a catalog admin lookup. Null site or username gives null.
	/// </summary>
	public User FindUserBySiteAndUsername(string site, string username)
	{
		if (site == null || username == null)
		{
			return null;
		}
		string siteUserString = BuildSiteUserString(site, username);
		User user = null;
		if (UserExists(siteUserString))
		{
			user = Users[siteUserString];
		}
		if (user == null)
		{
			user = Users[username];
			if (user != null && !user.IsSGCloudUser)
			{
				user = null;
			}
		}
		if (user == null)
		{
			user = GetAdminUser(username);
		}
		return user;
	}

	/// <summary>
	/// Loads the category from the catalog and compares its site id with the site's catalog id; a
	/// missing id or site gives false.
	/// </summary>
	public bool IsCategoryBelongToSite(long? id, ServerSite site)
	{
		if (!id.HasValue || site == null)
		{
			return false;
		}
		return CatalogAPI.Instance.GetCategory(id.Value).Site.Id == site.CatalogItem.Id;
	}

	/// <summary>
	/// Needs the site's EnableLayerCategories flag, and guests also need
	/// EnableLayerCategoriesForGuests. A null site gives false, and a site name missing from
	/// SettingsBySites throws.
	/// </summary>
	public bool IsCategoriesOptionAllowed(CatalogSite site, bool isGuest)
	{
		if (!(site == null))
		{
			if (!SettingsBySites[site.Name].EnableLayerCategories)
			{
				return false;
			}
			if (isGuest)
			{
				return SettingsBySites[site.Name].EnableLayerCategoriesForGuests;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Builds a tree of backslash-separated category paths, with layers that have no category
	/// placed on the root. For "A\B\C" with only the root known, the loop pushes C, B and A, then
	/// pops them to create "A", "A\B" and "A\B\C", registers each branch, and adds the layer to the
	/// last one.
	/// </summary>
	public CategoryBranch GetCategoriesTree(List<Layer> layers)
	{
		CategoryBranch categoryBranch = new CategoryBranch
		{
			Path = "",
			Name = ""
		};
		Dictionary<string, CategoryBranch> dictionary = new Dictionary<string, CategoryBranch>
		{
			{ "", categoryBranch }
		};
		foreach (Layer layer in layers)
		{
			if (layer.CatalogItem.CategoryItem == null)
			{
				categoryBranch.CurrentCatergoryLayers.Add(layer);
				continue;
			}
			Stack<string> stack = new Stack<string>();
			string text = layer.CatalogItem.CategoryItem.Path;
			while (true)
			{
				if (dictionary.ContainsKey(text))
				{
					CategoryBranch categoryBranch2 = dictionary[text];
					while (stack.Count > 0)
					{
						string text2 = stack.Pop();
						categoryBranch2.CategoryBranches.Add(new CategoryBranch
						{
							Path = string.Join("\\", categoryBranch2.Path, text2).Trim('\\'),
							Name = text2
						});
						categoryBranch2 = categoryBranch2.CategoryBranches.Last();
						dictionary.Add(categoryBranch2.Path, categoryBranch2);
					}
					categoryBranch2.CurrentCatergoryLayers.Add(layer);
					break;
				}
				// Splits off the last segment: "A\B\C" gives parent "A\B" and name "C", while "A"
				// gives parent "" (the root) and name "A".
				Match match = Regex.Match(text, "^(.+\\\\)?([^\\\\]+)$");
				text = match.Groups[1].Value.Trim('\\');
				stack.Push(match.Groups[2].Value);
			}
		}
		return categoryBranch;
	}

	public void UpdateLayerPermissionsForSGCloud()
	{
	}

	/// <summary>
	/// Reads the protected "SGSInfo" header; if it cannot be unprotected or parsed, an empty object
	/// is used. The header's sessionId must match context.Items["SGSession"], and its projectId
	/// must resolve through GetLayer to a public project. The layer is stored once in context.Items
	/// for GetPublicProjectLayer. Any exception is logged and gives false.
	/// </summary>
	public bool IsLayerUnderPublicProject(HttpContext context, SpatialItem requestedLayer)
	{
		try
		{
			if (requestedLayer == null)
			{
				return false;
			}
			if (!context.Request.Headers.TryGetValue("SGSInfo", out var value))
			{
				return false;
			}
			JObject info;
			try
			{
				info = JObject.Parse(CatalogAPI.Unprotect((string)value));
			}
			catch
			{
				info = JObject.Parse("{ }");
			}
			if (string.IsNullOrEmpty(info["sessionId"]?.ToString()) || info["sessionId"].ToString() != context.Items["SGSession"]?.ToString())
			{
				return false;
			}
			ServerSite currentServerSite = GetCurrentServerSite(context);
			Layer layer = GetLayer(currentServerSite, info["projectId"].ToString());
			if (layer == null || !layer.CatalogItem.IsPublicProject)
			{
				return false;
			}
			if (!context.Items.ContainsKey("publicProjectLayer"))
			{
				context.Items.Add("publicProjectLayer", layer);
			}
			return true;
		}
		catch (Exception err)
		{
			Logger.Error(IxvaTo.Common.Localization.Localization.L._("ConcurrentUsersManager_ErrorProcessPublicProjectLayers"), err);
			return false;
		}
	}

	/// <summary>
	/// Returns the catalog item of the layer that IsLayerUnderPublicProject stored for this
	/// request, or null when none was stored.
	/// </summary>
	public SpatialItem GetPublicProjectLayer(HttpContext context)
	{
		if (context == null)
		{
			return null;
		}
		context.Items.TryGetValue("publicProjectLayer", out var value);
		if (value == null)
		{
			return null;
		}
		return ((Layer)value).CatalogItem;
	}
}
