/*
 * Builds a language picker list from the folder names under tef/lang next to the application, adds
 * a localized Custom entry, and preselects the saved language.
 */
using System;
using System.IO;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class SettingsTefLanguagesDto : SettingsListItemBase
    {
        public SettingsTefLanguagesDto(ServerSite serverSite) : base(serverSite) { Init(); }
        private void Init() { }
        protected override void ApplySettings()
        {
            string langDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tef", "lang");
            string[] dirs;
            dirs = Directory.GetDirectories(langDir);
            // Each folder's name is used as both the item's value and its display text.
            foreach (string dir in dirs) { string name = Path.GetFileName(dir); List.Add(name, name); }

            List.Add("Custom", Localization.L._("Settings_TefLanguages_CustomOption"));

            // Preselects the item matching the language stored in the global settings.
            SelectedItem = SFSSettings.Instance.Language;
        }
    }
}
