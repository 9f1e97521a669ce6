/*
 * Serves translated strings from flat JSON key/value files, one file per culture, kept in a single
 * locales folder. ForCulture pairs the requested culture's bundle with the fallback culture's
 * bundle. A lookup tries the primary bundle, then the fallback, and finally returns the key in
 * square brackets. Bundles are loaded on first request and cached by culture name. Each bundle is
 * watched through a file provider, whose change callback rereads the file and swaps the bundle's
 * map atomically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.FileProviders;

namespace IxvaTo.Common.Localization
{
    /// <summary>
    /// Moteur i18n .NET 8 : fichiers JSON clé/valeur,
    /// fallback de culture et hot‑reload.
    /// </summary>
    public sealed class JsonLocalizationEngine
    {
        private readonly string _localesRoot;
        private readonly CultureInfo _fallbackCulture;
        /// <summary>
        /// Keyed by CultureInfo.Name case-insensitively, so "fr-FR" and "fr-fr" share one bundle.
        /// </summary>
        private readonly ConcurrentDictionary<string, LocalizedBundle> _bundles =
            new(StringComparer.OrdinalIgnoreCase);

        public JsonLocalizationEngine(string localesRoot, string fallbackCulture)
        {
            // Made absolute and created if missing, so the root exists before any file is loaded
            // or watched.
            _localesRoot = Path.GetFullPath(localesRoot);
            Directory.CreateDirectory(_localesRoot);
            // An unknown culture name makes this constructor throw CultureNotFoundException.
            _fallbackCulture = new CultureInfo(fallbackCulture);
        }

        /// <summary>Fournit un <see cref="ITextLocalizer"/> configuré pour <paramref name="culture"/>.</summary>
        public ITextLocalizer ForCulture(CultureInfo culture)
        {
            var primary = GetOrLoadBundle(culture);
            // When the requested culture is the fallback itself, one bundle fills both roles and
            // no second file is loaded.
            var fallback = _fallbackCulture.Name.Equals(culture.Name, StringComparison.OrdinalIgnoreCase)
                            ? primary
                            : GetOrLoadBundle(_fallbackCulture);
            return new JsonTextLocalizer(primary, fallback);
        }

        /* --------------------------------------------------------------------- */
        /*  INTERNAL                                                            */

        private LocalizedBundle GetOrLoadBundle(CultureInfo culture)
        {
            // The cache key is the full culture name, so fr-CA and fr each get their own bundle
            // and watcher, even when both read fr.json.
            string key = culture.Name;
            return _bundles.GetOrAdd(key, _ =>
            {
                // For fr-CA this tries fr-CA.json, then fr.json; if neither exists, the path stays
                // fr-CA.json, the bundle starts empty, and the watch targets that name.
                string filePath = new[] { $"{culture.Name}.json", $"{culture.TwoLetterISOLanguageName}.json" }
                                  .Select(rel => Path.Combine(_localesRoot, rel))
                                  .FirstOrDefault(File.Exists)
                                 ?? Path.Combine(_localesRoot, $"{culture.Name}.json");

                // The provider is given only the file name, so the chosen file must sit directly
                // under the root.
                var phy = new ExtendedPhysicalFileProvider(_localesRoot);
                string rel = Path.GetFileName(filePath);
                var map = LoadFile(filePath);
                var bundle = new LocalizedBundle(culture, phy, rel, map);
                SetupWatch(phy, rel, bundle);
                return bundle;
            });
        }

        /// <summary>
        /// A missing file yields an empty map, so lookups fall through to the fallback or to
        /// bracketed keys. The JSON must be one object with string values only; any other shape
        /// makes deserialization throw.
        /// </summary>
        private static ImmutableDictionary<string, string> LoadFile(string filePath)
        {
            if (!File.Exists(filePath))
                return ImmutableDictionary<string, string>.Empty;

            using var fs = File.OpenRead(filePath);
            var opt = new JsonSerializerOptions
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            // A document that is just the literal null deserializes to null and becomes an empty
            // map.
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(fs, opt)
                       ?? new Dictionary<string, string>();
            // Keys match case-insensitively, so keys that differ only in case collide here.
            return data.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
        }

        private void SetupWatch(IFileProvider provider,
                        string relPath,
                        LocalizedBundle bundle)
        {
            // OnChange asks for a fresh token after each change fires, so the watch re-arms and
            // every later edit triggers another reload of the same file name.
            ChangeToken.OnChange(
                () => provider.Watch(relPath),
                () =>
                {
                    var freshMap = LoadFile(Path.Combine(_localesRoot, relPath));
                    // Localizers already holding this bundle see the new values on their next
                    // lookup without being recreated.
                    bundle.Swap(freshMap);
                });
        }

        /* ------------------------------------------------------------------*/
        /*  NESTED TYPES                                                     */

        /// <summary>Bundle immuable + réactif pour une culture.</summary>
        private sealed class LocalizedBundle
        {
            public CultureInfo Culture { get; }
            public IFileProvider Provider { get; }
            public string RelativePath { get; }
            /// <summary>
            /// Only ever replaced whole by Swap and never mutated, so TryGet reads it without
            /// locking.
            /// </summary>
            private ImmutableDictionary<string, string> _map;

            public LocalizedBundle(CultureInfo culture,
                       IFileProvider provider,
                       string relativePath,
                       ImmutableDictionary<string, string> map)
            {
                Culture = culture;
                Provider = provider;
                RelativePath = relativePath;
                _map = map;
            }

            /// <summary>
            /// Returns null for a missing key, so callers can chain ?? to the next source.
            /// </summary>
            public string? TryGet(string key) => _map.TryGetValue(key, out var v) ? v : null;

            public void Swap(ImmutableDictionary<string, string> fresh) =>
                Interlocked.Exchange(ref _map, fresh);
        }

        /// <summary>Implémentation concrète de <see cref="ITextLocalizer"/>.</summary>
        private sealed class JsonTextLocalizer : ITextLocalizer
        {
            private readonly LocalizedBundle _primary;
            /// <summary>
            /// The same instance as _primary when the culture is the fallback culture.
            /// </summary>
            private readonly LocalizedBundle _fallback;

            public JsonTextLocalizer(LocalizedBundle primary, LocalizedBundle fallback)
            {
                _primary = primary;
                _fallback = fallback;
            }

            public string this[string key] => Lookup(key);

            public string this[string key, params object[] args]
            {
                get
                {
                    string pattern = Lookup(key);
                    // With no arguments the pattern is returned untouched, so literal braces
                    // survive; "Total {0}" with 3 gives "Total 3".
                    return args is { Length: > 0 } ? string.Format(pattern, args) : pattern;
                }
            }

            /// <summary>
            /// If key "save" is in neither bundle, the result is "[save]", which makes untranslated
            /// keys visible in the output.
            /// </summary>
            private string Lookup(string key) =>
                _primary.TryGet(key) ?? _fallback.TryGet(key) ?? $"[{key}]";

            /// <summary>
            /// True when either bundle has the key; ContainsKey is the only way to tell a real
            /// value from the bracketed placeholder.
            /// </summary>
            public bool ContainsKey(string key) =>
            _primary.TryGet(key) is not null || _fallback.TryGet(key) is not null;
            public string? GetPrimaryName() => _primary?.Culture?.Name;
            public string? GetFallbackName() => _fallback?.Culture?.Name;
        }
    }
}
