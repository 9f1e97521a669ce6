using Catalog.Model;

namespace LanriDor.Settings;

/// <summary>
/// A catalog site as the server core serves it (see SitesManager.LoadCatalogItemToSite).
/// </summary>
public class ServerSite
{
    public CatalogSite CatalogItem { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool IsDefault { get; set; }

    public bool IsActive { get; set; }

    public DateTime ExpireDate { get; set; }

    public bool IsTefPlusAllowed { get; set; }

    public bool IsPublicProjectAllowed { get; set; }
}
