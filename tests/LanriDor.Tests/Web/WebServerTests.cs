using System.Net;
using System.Reflection;
using Catalog.Model;
using IxvaTo.Common;
using LanriDor.Tests.Adapters;
using LanriDor.Tests.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("LanriDor.Tests.Web.WebServerFirst", "LanriDor.Tests")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriDor.Tests.Web;

/// <summary>
/// The web server's test runs first: the catalog is a process-wide singleton, which the server
/// creates on its first request, and the other tests' background workers reach it too. The tests
/// run one collection at a time.
/// </summary>
public class WebServerFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
        return testCollections.OrderBy(c => c.DisplayName == "Web server" ? 0 : 1);
    }
}

[CollectionDefinition("Web server")]
public class WebServerCollection
{
}

/// <summary>
/// The real web server (its Program) in this process, over a shared data folder of its own; after
/// it the catalog singleton is let go, for the other tests to make theirs.
/// </summary>
[Collection("Web server")]
public class WebServerTests
{
    private static readonly FieldInfo CatalogInstance = typeof(CatalogAPI).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public async Task FirstRequestCreatesTheDatabasesAndAnswersTheLicenceRefusal()
    {
        LicenceCheckTests.Localize();
        var sharedDataPath = Directory.CreateTempSubdirectory("lanridor-web-").FullName;
        var currentDirectory = Environment.CurrentDirectory;
        Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", sharedDataPath);
        try
        {
            await using var factory = new WebApplicationFactory<Program>();
            using var client = factory.CreateClient();
            Assert.Null(CatalogInstance.GetValue(null));

            var response = await client.GetAsync("/");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(new LicenseException().Message, await response.Content.ReadAsStringAsync());
            foreach (var file in new[] { "catalog.db", "messages.db", "sgstatistics.db" })
                Assert.True(File.Exists(Path.Combine(sharedDataPath, file)), file);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", null);
            CatalogInstance.SetValue(null, null);
            SGConfigurationManager.AppSettings.Set(AdapterSettings.Values);
            Environment.CurrentDirectory = currentDirectory;
        }
    }
}
