/*
 * Copies each spatial item, with its owner's site, name and type, into the table named by
 * parameters. Rows are read through a provider that getDBProvider builds for the Catalog schema
 * from dbProvider's engine type and connection string. One INSERT is built per row, and the
 * statements run on dbProvider in batches of 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using IxvaTo.Common;

namespace LanriDor.DBTools.Main.CustomAction;

internal class FillLayers : ICustomAction
{
    public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
    {
        var sourceMgr = DBObject.BuildDBObject(dbProvider.GetDBType(), DBSchema.Catalog, dbProvider.GetOriginalConnString());
        var readerMgr = getDBProvider(sourceMgr).GetDBReader();

        var queryText = parameters;

        readerMgr.PrepareQueryReader(@"SELECT si.Id, u.Site SiteId, si.Name, si.Type 
                    FROM spatialitems si 
                        INNER JOIN users u ON u.Id = si.UserId; ");

        var statements = new List<string>();

        while (readerMgr.Read())
        {
            var id = readerMgr.GetValue(0);
            var siteId = readerMgr.GetValue(1);
            var itemName = readerMgr.GetValue(2);
            var itemType = readerMgr.GetValue(3);

            var layerName = Methods.GetLayerName(itemName.ToString()!, itemType.ToString()!, id.ToString());
            // Text values have single quotes doubled, so it's becomes 'it''s'; id and siteId are
            // written unquoted.
            var statement = $"INSERT INTO {queryText} (Id, SiteId, LayerName, LayerType) VALUES ({id}, {siteId}," +
                            $" '{layerName?.ToString().Replace("'", "''")}', '{itemType?.ToString()?.Replace("'", "''")}');{Environment.NewLine}";

            statements.Add(statement);
        }

        if (!statements.Any()) return;

        var batchSize = 1000;
        // With 2500 statements the loop sends batches starting at 0, 1000 and 2000, holding 1000,
        // 1000 and 500 statements, each with the useTransaction flag set.
        for (var i = 0; i < statements.Count; i += batchSize)
        {
            var batch = string.Join(Environment.NewLine, statements.Skip(i).Take(batchSize));

            if (!String.IsNullOrEmpty(batch)) dbProvider.RunScript(batch, true);
        }
    }
}
