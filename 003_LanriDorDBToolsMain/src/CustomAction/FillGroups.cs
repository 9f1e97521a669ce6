/*
 * Copies every row of the catalog database's groups table into the table named by parameters on
 * dbProvider's database. The catalog is found by rebuilding a DBObject from the same database type
 * and original connection string with the Catalog schema, then reading it through getDBProvider.
 * Each row becomes one literal INSERT statement, and the statements run in batches of 1000, each
 * batch in its own transaction.
 */
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using System.Data;

namespace LanriDor.DBTools.Main.CustomAction
{
    class FillGroups : ICustomAction
    {
        public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
        {
            var catalogDBObject = DBObject.BuildDBObject(dbProvider.GetDBType(), DBSchema.Catalog, dbProvider.GetOriginalConnString());
            var catalogDBReader = getDBProvider(catalogDBObject).GetDBReader();

            var tableName = parameters;
            catalogDBReader.PrepareQueryReader("SELECT Id, Site, Name FROM groups;");

            List<string> insertScripts = new List<string>();
            while (catalogDBReader.Read())
            {
                var id = catalogDBReader.GetValue(0);
                var siteId = catalogDBReader.GetValue(1);
                var groupName = catalogDBReader.GetValue(2);
                // Values are written straight into the SQL text. Only the name is quoted, with
                // single quotes doubled, so O'Hara becomes 'O''Hara'.
                var insertSql = $"INSERT INTO {tableName} (Id, SiteId, GroupName) VALUES ({id}, {siteId}, '{groupName?.ToString().Replace("'", "''")}');{Environment.NewLine}";
                insertScripts.Add(insertSql);
            }

            if (insertScripts.Count == 0)
                return;

            int batchSize = 1000;
            // For example, 2500 rows give three batches: 0–999, 1000–1999 and 2000–2499.
            for (int i = 0; i < insertScripts.Count; i += batchSize)
            {
                var batchScript = string.Join(Environment.NewLine, insertScripts.Skip(i).Take(batchSize));
                if (!string.IsNullOrEmpty(batchScript))
                    dbProvider.RunScript(batchScript, true);
            }
        }
    }
}
