/*
 * Finds data adapter classes in every assembly loaded into the current AppDomain and reports each
 * one to a callback with its display name. A type qualifies if it carries DataAdapterAttribute.
 * The adapters listed in specialAdapters are reported only when their setting is "1".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using LanriDor.Properties;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Filter;
using LanriDor.Settings;
using IxvaTo.Common;
using LanriDor.CacheRepository;

namespace LanriDor
{
    public class SFSDataAdapterLocator
    {
        /// <summary>
        /// Maps each gated adapter type to the app setting that must equal "1" for it to be
        /// reported.
        /// </summary>
        private static Dictionary<Type, string> specialAdapters = new Dictionary<Type, string>()
        {
            {typeof(SFSDataAdapterValmeRa), "Skyline"},
            {typeof(SFSDataAdapterPreCacheFolder), "AllowPrecacheImport"},
            {typeof(SFSDataAdapterWMSFilesBased), "Cert"},
            {typeof(SFSDataAdapterSpecial), "Cert"},
            {typeof(SFSDataAdapterOSM), "Osm"}
        };

        public static void ForEach(Action<Type, string> callback)
        {
            if (callback == null)
            {
                // A null callback becomes a no-op, so the scan still runs without a null
                // reference.
                callback = delegate(Type t, string s) { };
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                // Any exception from one assembly, such as GetTypes failing, is swallowed, so only
                // that assembly is skipped.
                try
                {
                    FindTranslatorClassesInAssembly(assembly, callback);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void FindTranslatorClassesInAssembly(Assembly assembly, Action<Type, string> callback)
        {
            foreach (Type type in assembly.GetTypes())
            {
                // Check if module should be advertised (special adapters are advertised only when enabled in the settings)
                if (specialAdapters.ContainsKey(type) && SGConfigurationManager.AppSettings[specialAdapters[type]] != "1")
                {
                    // A gated type whose setting is missing or is not "1" is skipped.
                    continue;
                }

                if (System.Attribute.IsDefined(type, typeof(DataAdapterAttribute)))
                {
                    Attribute attribute = Attribute.GetCustomAttribute(type, typeof(LocalizedNameAttribute));
                    // Without a LocalizedNameAttribute, the full type name is used.
                    string name = type.ToString();
                    if (attribute != null)
                    {
                        name = attribute.ToString();
                    }
                    callback(type, name);
                }
            }
        }
    }
}
