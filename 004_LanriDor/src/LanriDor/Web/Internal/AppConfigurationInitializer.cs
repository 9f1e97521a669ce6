/*
 * Sets up the host before and after the build step. ConfigureBuilder tunes Kestrel limits, fixes
 * the default thread culture, layers the configuration sources, stores data protection keys in a
 * shared folder and registers singletons, including a JSON localization engine. ConfigureApp must
 * run after the app is built, because it resolves that engine from app.Services and hands it to
 * the static Localization and SFSSettings holders.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Collections.Concurrent;
using System.Globalization;

namespace LanriDor.Web.Internal
{
    public static class AppConfigurationInitializer
    {
        public static void ConfigureBuilder(WebApplicationBuilder builder, string[] args)
        {
            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                // Null removes the cap on open connections, and the next setting does the same for
                // upgraded connections such as WebSockets.
                serverOptions.Limits.MaxConcurrentConnections = null; // = no limit
                serverOptions.Limits.MaxConcurrentUpgradedConnections = null; // = no limit
            });

            builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets.SocketTransportOptions>(options =>
            {
                options.Backlog = 4096;
            });
            CultureInfo ci = new CultureInfo("en-GB");
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;

            // This is read straight from the environment, so with no variable set the file tried
            // is appsettings.Production.json.
            string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";

            // Later sources override earlier ones. The base file must exist or startup throws.
            // Variables prefixed SGS__ have the prefix removed, and command-line arguments win
            // over everything else.
            builder.Configuration
                .AddJsonFile("appsettings.base.json", optional: false)
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile($"appsettings.{env}.json", optional: true)
                .AddEnvironmentVariables("SGS__")
                .AddCommandLine(args);

            builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(o =>
            {
                // The request body cap becomes int.MaxValue bytes, about 2 GB.
                o.Limits.MaxRequestBodySize = int.MaxValue;
            });

            string sharedDataPath = Methods.GetSharedDataPath(
                builder.Configuration.GetSection("ServerConfig:SharedDataPath")?.Value,
                builder.Configuration.GetSection("ServerConfig:CatalogConnPath")?.Value);

            var configFolder = Path.Combine(sharedDataPath, "SharedConfigurations");
            // Keys live in the shared data folder under one application name, so instances using
            // the same folder can unprotect each other's payloads. New keys last a year.
            builder.Services.AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(configFolder))
                .SetApplicationName("SGSCluster")
                .SetDefaultKeyLifetime(TimeSpan.FromDays(365));

            builder.Services.AddSingleton<IConfiguration>(builder.Configuration);
            var cache = new ConcurrentDictionary<string, object>();
            // A single dictionary instance is shared by every consumer, and the concurrent type
            // tolerates parallel requests.
            builder.Services.AddSingleton<IDictionary<string, object>>(cache);



            var localizationSection = builder.Configuration.GetSection("Localization");

            string localesPath = localizationSection.GetValue<string>("LocalesPath") ?? "Localization";
            string fallbackCulture = localizationSection.GetValue<string>("FallbackCulture") ?? "en";
            var localizationOptions = builder.Services.AddSingleton(new JsonLocalizationEngine(localesPath, fallbackCulture));
        }

        public static void ConfigureApp(WebApplicationBuilder builder, WebApplication app)
        {
            var localizationSection = builder.Configuration.GetSection("Localization");

            // The default culture (en-US if unset) is separate from the engine's fallback culture.
            // An unknown name makes the CultureInfo constructor throw.
            string defaultCulture = localizationSection.GetValue<string>("DefaultCulture") ?? "en-US";
            var locEngine = app.Services.GetRequiredService<JsonLocalizationEngine>();
            var ci = new CultureInfo(defaultCulture); 
            ITextLocalizer textLocalizer = locEngine.ForCulture(ci);
            Localization.Initialize(textLocalizer);

            SFSSettings.InitializeLocalizationEngine(locEngine);
        }
    }
}
