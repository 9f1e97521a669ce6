using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IxvaTo.Common
{
    /// <summary>
    /// Used so all projects and plugins/features can uses System.Configuration.ConfigurationManager
    /// Historically this used the legacy mode from System.Configuration.ConfigurationManager which reads the web.config.
    /// This allows a replacement to be dynamically used based on firws with or without AppHost which allows for a selection
    /// </summary>
    public class SGConfigurationManager
    {
        /// <summary>
        /// Set must be called before the indexer or Keys is used, because the static constructor
        /// supplies no dictionary.
        /// </summary>
        public static AppSettingsManager AppSettings { get; set; }

        static SGConfigurationManager()
        {
            AppSettings = new AppSettingsManager();
        }
    }

    /// <summary>
    /// Emulate ConfigurationManager.AppSettings
    /// </summary>
    public class AppSettingsManager
    {
        private Dictionary<string, string> _AppSettings { get; set; }

        /// <summary>
        /// A missing key returns null instead of throwing.
        /// </summary>
        public string this[string key] => _AppSettings.ContainsKey(key) ? _AppSettings[key] : null;

        public void Set(Dictionary<string, string> appSettings)
        {
            // The dictionary is stored as given, so later changes made by the caller show through.
            _AppSettings = appSettings;
        }

        /// <summary>
        /// Returns a snapshot copy of the keys.
        /// </summary>
        public List<string> Keys { get { return _AppSettings.Keys.ToList(); } }
    }
}
