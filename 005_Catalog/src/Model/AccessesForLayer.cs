using System.Collections.Generic;

namespace Catalog.Model;

/// <summary>
/// The ids of the sites, groups and users granted view or edit access to one layer (its
/// LayerAccess rows, gathered by the server's layer accesses manager).
/// </summary>
public class AccessesForLayer
{
    public HashSet<long> SiteViewAceesses { get; } = new HashSet<long>();

    public HashSet<long> SiteEditAceesses { get; } = new HashSet<long>();

    public HashSet<long> GroupViewAceesses { get; } = new HashSet<long>();

    public HashSet<long> GroupEditAceesses { get; } = new HashSet<long>();

    public HashSet<long> UserViewAceesses { get; } = new HashSet<long>();

    public HashSet<long> UserEditAceesses { get; } = new HashSet<long>();
}
