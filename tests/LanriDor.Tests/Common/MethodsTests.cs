using IxvaTo.Common;

namespace LanriDor.Tests.Common;

public class MethodsTests
{
    [Fact]
    public void SharedDataPathPrefersSharedDataPathAndCutsTheCatalogFileName()
    {
        // An empty SharedDataPath counts as unset, so the folder of CatalogConnPath is used.
        var settings = new Dictionary<string, string> { ["SharedDataPath"] = "", ["CatalogConnPath"] = "/srv/data/Catalog.DB" };
        Assert.Equal("/srv/data", Methods.GetSharedDataPath(settings));

        // The value is trimmed of surrounding spaces.
        settings["SharedDataPath"] = " /srv/shared ";
        Assert.Equal("/srv/shared", Methods.GetSharedDataPath(settings));

        // With no settings at all, the path falls back to IxvaTo/IxvaToConfiguration.
        Assert.EndsWith(Path.Combine("IxvaTo", "IxvaToConfiguration"), Methods.GetSharedDataPath((Dictionary<string, string>)null));
    }
}
