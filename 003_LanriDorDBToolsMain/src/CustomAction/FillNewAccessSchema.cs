/*
 * Turns access lists, stored on each spatial item as JSON arrays of site, group and user ids, into
 * layeraccesses rows. Each list is parsed and inverted into a map from entity id to layer ids, one
 * map per view or edit and per entity kind. The six maps are then written out as one script, run
 * once on dbProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using Newtonsoft.Json.Linq;

namespace LanriDor.DBTools.Main.CustomAction;

internal class FillNewAccessSchema : ICustomAction
{
    public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
    {
        var sourceMgr = DBObject.BuildDBObject(dbProvider.GetDBType(), DBSchema.Catalog, dbProvider.GetOriginalConnString());
        var readerMgr = getDBProvider(sourceMgr).GetDBReader();
        
        readerMgr.PrepareQueryReader(@"SELECT 
    Id, 
    PublishLevelRead, 
    PublishLevelWrite,
    AllowedSitesViewAccess, 
    AllowedSitesEditAccess, 
    AllowedGroupsViewAccess, 
    AllowedGroupsEditAccess, 
    AllowedUsersViewAccess, 
    AllowedUsersEditAccess 
FROM spatialitems; ");

        // Each map is keyed by entity id and holds the layers that entity may view or edit;
        // HashSet keeps a layer only once per entity even if it is listed twice.
        Dictionary<long, HashSet<long>> viewAccessSite = new();
        Dictionary<long, HashSet<long>> editAccessSite = new();
        
        Dictionary<long, HashSet<long>> viewAccessGroup = new();
        Dictionary<long, HashSet<long>> editAccessGroup = new();
        
        Dictionary<long, HashSet<long>> viewAccessUser = new();
        Dictionary<long, HashSet<long>> editAccessUser = new();
        
        while (readerMgr.Read())
        {
            var layerId = (long)readerMgr.GetValue(0);
            var strVAS = readerMgr.GetValue(3);
            var strEAS = readerMgr.GetValue(4);
            var strVAG = readerMgr.GetValue(5);
            var strEAG = readerMgr.GetValue(6);
            var strVAU = readerMgr.GetValue(7);
            var strEAU = readerMgr.GetValue(8);

            // A null column, an empty string or text that is not a JSON array yields null, which
            // the loader then skips.
            var vas = ParseJsonArray(strVAS?.ToString());
            var eas = ParseJsonArray(strEAS?.ToString());
            var vag = ParseJsonArray(strVAG?.ToString());
            var eag = ParseJsonArray(strEAG?.ToString());
            var vau = ParseJsonArray(strVAU?.ToString());
            var eau = ParseJsonArray(strEAU?.ToString());

            LoadEntitiesToLayers(vas, viewAccessSite, layerId);
            LoadEntitiesToLayers(eas, editAccessSite, layerId);
            LoadEntitiesToLayers(vag, viewAccessGroup, layerId);
            LoadEntitiesToLayers(eag, editAccessGroup, layerId);
            LoadEntitiesToLayers(vau, viewAccessUser, layerId);
            LoadEntitiesToLayers(eau, editAccessUser, layerId);
        }

        // AccessTypeId is 1 for view and 2 for edit; the entity id goes into whichever of SiteId,
        // GroupId or UserId matches the map, and the other two are NULL. Example: layer 10 with
        // view sites [3,7] and layer 11 with [3] give viewAccessSite {3: {10, 11}, 7: {10}}, which
        // yields rows (10, 1, 3), (11, 1, 3) and (10, 1, 7).
        var script = "";
        // Access Type 1 - SiteId
        foreach (var kvp in viewAccessSite)
        {
            foreach (var id in kvp.Value)
            {
                script += $"INSERT INTO layeraccesses (LayerId, AccessTypeId, SiteId, GroupId, UserId) VALUES ({id}, 1, {kvp.Key}, NULL, NULL);{Environment.NewLine}";
            }
        }

        // Access Type 2 - SiteId
        foreach (var kvp in editAccessSite)
        {
            foreach (var id in kvp.Value)
            {
                script += $"INSERT INTO layeraccesses (LayerId, AccessTypeId, SiteId, GroupId, UserId) VALUES ({id}, 2, {kvp.Key}, NULL, NULL);{Environment.NewLine}";
            }
        }

        // Access Type 1 - GroupId
        foreach (var kvp in viewAccessGroup)
        {
            foreach (var id in kvp.Value)
            {
                script += $"INSERT INTO layeraccesses (LayerId, AccessTypeId, SiteId, GroupId, UserId) VALUES ({id}, 1, NULL, {kvp.Key}, NULL);{Environment.NewLine}";
            }
        }

        // Access Type 2 - GroupId
        foreach (var kvp in editAccessGroup)
        {
            foreach (var id in kvp.Value)
            {
                script += $"INSERT INTO layeraccesses (LayerId, AccessTypeId, SiteId, GroupId, UserId) VALUES ({id}, 2, NULL, {kvp.Key}, NULL);{Environment.NewLine}";
            }
        }

        // Access Type 1 - UserId
        foreach (var kvp in viewAccessUser)
        {
            foreach (var id in kvp.Value)
            {
                script += $"INSERT INTO layeraccesses (LayerId, AccessTypeId, SiteId, GroupId, UserId) VALUES ({id}, 1, NULL, NULL, {kvp.Key});{Environment.NewLine}";
            }
        }

        // Access Type 2 - UserId
        foreach (var kvp in editAccessUser)
        {
            foreach (var id in kvp.Value)
            {
                script += $"INSERT INTO layeraccesses (LayerId, AccessTypeId, SiteId, GroupId, UserId) VALUES ({id}, 2, NULL, NULL, {kvp.Key});{Environment.NewLine}";
            }
        }
        
        // The script is sent only when some row was generated, in a single RunScript call with the
        // useTransaction flag set.
        if(!string.IsNullOrEmpty(script))
            dbProvider.RunScript(script, true);
    }

    /// <summary>
    /// Parse errors are caught, so a malformed list counts as no access instead of stopping the
    /// action; "[3,7]" parses to two elements, while "{}" or "abc" returns null.
    /// </summary>
    private static JArray ParseJsonArray(string strValue)
    {
        if (string.IsNullOrEmpty(strValue)) return null;
        
        try
        {
            return JArray.Parse(strValue);
        }
        catch {}

        return null;
    }
    
    /// <summary>
    /// Inverts one layer's list into target: each element is converted to long and used as a key,
    /// and layerId is added to that key's set, which is created the first time the key appears. A
    /// null source adds nothing, and an element that cannot convert to long throws.
    /// </summary>
    private static void LoadEntitiesToLayers(JArray source, Dictionary<long, HashSet<long>> target, long layerId)
    {
        if (source != null)
        {
            foreach (var id in source)
            {
                var entityId = id.Value<long>();

                if (!target.ContainsKey(entityId))
                {
                    target.Add(entityId, new HashSet<long>());
                }

                if (!target[entityId].Contains(layerId))
                {
                    target[entityId].Add(layerId);
                }
            }
        }
    }
}
