/*
 * Copies every row of the Catalog sites table into the table named by parameters as (Id,
 * SiteName), quoting names with single quotes doubled. The INSERTs run on dbProvider in groups of
 * 1000 with the useTransaction flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.CustomAction;

internal class FillSites : ICustomAction
{
    public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
    {
        var sourceMgr = DBObject.BuildDBObject(dbProvider.GetDBType(), DBSchema.Catalog, dbProvider.GetOriginalConnString());
        var readerMgr = getDBProvider(sourceMgr).GetDBReader();

        var queryText = parameters;

        readerMgr.PrepareQueryReader("SELECT Id, Name FROM sites;");

        var statements = new List<string>();

        while (readerMgr.Read())
        {
            var id = readerMgr.GetValue(0);
            var name = readerMgr.GetValue(1);
            var statement = $"INSERT INTO {queryText} (Id, SiteName) VALUES ({id}, '{name?.ToString()!.Replace("'", "''")}');{Environment.NewLine}";

            statements.Add(statement);
        }

        if (!statements.Any()) return;

        var batchSize = 1000;
        for (var i = 0; i < statements.Count; i += batchSize)
        {
            // Each statement already ends in a newline, so joining with another one leaves a blank
            // line between statements.
            var batch = string.Join(Environment.NewLine, statements.Skip(i).Take(batchSize));

            if (!String.IsNullOrEmpty(batch)) dbProvider.RunScript(batch, true);
        }
    }
}
