/*
 * Resolves access tokens to User objects for the ObjectsManagerBase cache. Each token is looked up
 * in the catalog, and the catalog user is converted by UsersManager.LoadCatalogItemToUser. A null,
 * empty or unknown token gives null.
 */
using Catalog.Model;
using LanriDor.Settings;

namespace LanriDor.ObjectsManager;

public class AccessTokensManager : ObjectsManagerBase<string, User>
{
    protected override User LoadObject(string token)
    {
        if (string.IsNullOrEmpty(token))
            return null;

        var catalogUser = CatalogAPI.Instance.GetUserByToken(token);
        if (catalogUser == null)
            return null;

        return UsersManager.LoadCatalogItemToUser(catalogUser);
    }

    protected override Dictionary<string, User> LoadObjects(List<string> tokens)
    {
        // Keyed by AccessTokenKey, so each token the catalog found maps to its user, and tokens it
        // did not return are simply absent. ToDictionary throws if two returned users share a key.
        Dictionary<string, CatalogUser> catalogUsers = CatalogAPI.Instance.GetUsersByToken(tokens).ToDictionary(x => x.AccessTokenKey, y => y);

        Dictionary<string, User> users = new();
        foreach (var catalogUser in catalogUsers)
        {
            var user = UsersManager.LoadCatalogItemToUser(catalogUser.Value);
            users.Add(catalogUser.Key, user);
        }

        return users;
    }
}
