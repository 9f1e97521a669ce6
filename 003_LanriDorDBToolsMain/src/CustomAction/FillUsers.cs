/*
 * Copies users from the Catalog source into the table named by parameters, mapping Site to SiteId
 * and Permission to UserRoleId. The generated INSERTs run on dbProvider in batches of 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.CustomAction;

internal class FillUsers : ICustomAction
{
    public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
    {
        var sourceMgr = DBObject.BuildDBObject(dbProvider.GetDBType(), DBSchema.Catalog, dbProvider.GetOriginalConnString());
        var readerMgr = getDBProvider(sourceMgr).GetDBReader();

        var queryText = parameters;

        readerMgr.PrepareQueryReader("SELECT Id, Site, Username, Permission FROM users;");

        var statements = new List<string>();

        while (readerMgr.Read())
        {
            var id = readerMgr.GetValue(0);
            var siteId = readerMgr.GetValue(1);
            var userName = readerMgr.GetValue(2);
            var userRol = readerMgr.GetValue(3);

            // A site or permission that is null or DBNull is written as the literal NULL, because
            // interpolating DBNull would leave an empty value; the username is quoted with single
            // quotes doubled.
            var statement = $"INSERT INTO {queryText} (Id, SiteId, Username, UserRoleId) VALUES ({id}, {(siteId is null or DBNull ? "NULL" : siteId)}," +
                            $" '{userName?.ToString()!.Replace("'", "''")}', {(userRol is null or DBNull ? "NULL" : userRol)});{Environment.NewLine}";

            statements.Add(statement);
        }

        if (!statements.Any()) return;

        var batchSize = 1000;

        // Nothing reaches this loop when the users table is empty, because of the early return
        // above.
        for (var i = 0; i < statements.Count; i += batchSize)
        {
            var batch = string.Join(Environment.NewLine, statements.Skip(i).Take(batchSize));

            if (!String.IsNullOrEmpty(batch)) dbProvider.RunScript(batch, true);
        }
    }
}
