/*
 * Holds per-site options with defaults, and fills them from a key/value settings list by matching
 * each key to a public, writable property through reflection. Each value is converted to the
 * property's type before it is set. Entries that cannot be converted are logged and skipped, so
 * the remaining entries still apply. Assigning ServicesRestriction merges the incoming entries
 * into a preset dictionary instead of replacing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Catalog.Model;
using IxvaTo.Common;

namespace LanriDor.Settings
{
    public class SiteSettings
    {

        /// <summary>
        /// Every service starts enabled; the setter only adds or overwrites keys, so services
        /// missing from an assignment keep these values.
        /// </summary>
        Dictionary<string, bool> _ServicesRestriction = new Dictionary<string, bool>
        {
            {"DirectConnect", true},
            {"Terrain", true},
            {"Features", true},
            {"Maps", true},
            {"3D", true},
            {"PointCloud", true}
        };
        public SiteSettings()
        {
            MaxResponseSize = 20;
            EnableLayerCategories = false;
            EnableLayerCategoriesForGuests = false;
        }

        [SettingsSG(IsGlobal = false)]
        public string Default3DTilesVersion { get; set; }

        [SettingsSG(IsGlobal = false)]
        public bool IsDracoCompression { get; set; } = false;

        [SettingsSG(IsGlobal = false)]
        public bool EnableLayerCategories { get; set; }

        [SettingsSG(IsGlobal = false)]
        public bool EnableLayerCategoriesForGuests { get; set; }

        [SettingsSG(IsGlobal = false)]
        public double MaxResponseSize { get; set; }

        [SettingsSG(IsGlobal = false)]
        public Dictionary<string, bool> ServicesRestriction { get { return _ServicesRestriction; }
            set {
                // Example: assigning {"Maps": false, "X": true} sets Maps to false and adds X,
                // while the other five entries stay true.
                foreach (KeyValuePair<string, bool> s in value.ToList())                 
                    if (!_ServicesRestriction.ContainsKey(s.Key))
                        _ServicesRestriction.Add(s.Key, s.Value);
                    else
                        _ServicesRestriction[s.Key] = s.Value;
            }      
        }
        /// <summary>
        /// Writes to the siteSettings argument, not to this instance; a later entry with the same
        /// key overwrites an earlier one.
        /// </summary>
        public void SettingsToSiteSettings(List<Catalog.Model.Settings> settingsList, SiteSettings siteSettings)
        {
           
            foreach (var setting in settingsList)
            {
                // The name match is exact and case-sensitive; a key with no matching public
                // property is ignored without logging.
                PropertyInfo propertyInfo = typeof(SiteSettings).GetProperty(setting.Key, BindingFlags.Instance | BindingFlags.Public);

                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    try
                    {
                        // Example: a MaxResponseSize value of 30 becomes the double 30.0 before
                        // SetValue.
                        object convertedValue = Convert.ChangeType(setting.Value, propertyInfo.PropertyType);

                        propertyInfo.SetValue(siteSettings, convertedValue);
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps one bad entry from stopping the rest of the list.
                        Logger.Error("SettingsToSiteSettings: Failed to set property " + setting.Key + ": " + ex.Message, null);
                    }
                }
            }
        }
    }
}
