/*
 * Builds upload statistics from the Catalog file repository: one summary row per distinct file
 * path, joined to the uploader's user, site and group, is read and turned into an INSERT for the
 * table named by parameters. The statements run on dbProvider in batches of 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.CustomAction;

internal class FillUploadData : ICustomAction
{
    public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters)
    {
        var sourceMgr = DBObject.BuildDBObject(dbProvider.GetDBType(), DBSchema.Catalog, dbProvider.GetOriginalConnString());
        var readerMgr = getDBProvider(sourceMgr).GetDBReader();

        var queryText = parameters;

        // Grouping by FullPath merges all files that share a path. Per path, LayerId and the file
        // name take the maximum, TotalSize sums the sizes and TotalUploaded counts the rows.
        // ExecutionDt is the first ten characters of the latest ModifiedAt followed by midnight.
        // LEFT JOINs keep files that have no matching user, and COALESCE turns missing site, group
        // and user ids into 0. Server, request and session fields are empty strings, and
        // TotalRequests is 0.
        readerMgr.PrepareQueryReader(@"SELECT MAX(fr.CatalogItem) LayerId, 
        (SUBSTR(MAX(ModifiedAt), 1, 10) || ' 00:00:00') ExecutionDt,
        7 ServiceType,
        '' ServerName,
        '' ServerIP,
        MAX(COALESCE(s.Id, 0)) DataSiteId,
        MAX(COALESCE(g.Id, 0)) GroupId,
        MAX(COALESCE(u.Id, 0)) UserId,
        '' RequestIP,
        '' SessionId,
        SUM(fr.FileSize) TotalSize,
        0 TotalRequests,
        fr.FullPath UploadFullPath,
        MAX(fr.FileName) UploadFileName,
        MAX(fr.FileSize) FileOriginalSize,
        COUNT(fr.Id) TotalUploaded        
FROM filerepository fr
    LEFT JOIN users u ON u.Id = fr.UserUploaded
    LEFT JOIN sites s ON s.Id = u.Site
    LEFT JOIN groups g ON g.Id = u.GroupId
GROUP BY fr.FullPath;");

        var statements = new List<string>();

        while (readerMgr.Read())
        {
            // Ordinals 0 to 15 follow the SELECT's column order, so reordering the query means
            // reordering these reads.
            var layerId = readerMgr.GetValue(0);
            var executionDt = readerMgr.GetValue(1);
            var serviceType = readerMgr.GetValue(2);
            var serverName = readerMgr.GetValue(3);
            var serverIp = readerMgr.GetValue(4);
            var dataSiteId = readerMgr.GetValue(5);
            var groupId = readerMgr.GetValue(6);
            var userId = readerMgr.GetValue(7);
            var requestIp = readerMgr.GetValue(8);
            var sessionId = readerMgr.GetValue(9);
            var totalSize = readerMgr.GetValue(10);
            var totalRequests = readerMgr.GetValue(11);
            var uploadFullPath = readerMgr.GetValue(12);
            var uploadFileName = readerMgr.GetValue(13);
            var fileOriginalSize = readerMgr.GetValue(14);
            var totalUploaded = readerMgr.GetValue(15);

            // LayerId is NULL when every CatalogItem in a group is null, so DBNull becomes the
            // literal NULL; numeric columns are written unquoted, and text columns are quoted with
            // single quotes doubled.
            var statement = $"INSERT INTO {queryText} (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, GroupId, UserId, RequestIP, SessionId, TotalSize, TotalRequests, UploadFullPath, UploadFileName, FileOriginalSize, TotalUploaded) " +
                            $"VALUES ({(layerId is DBNull ? "NULL" : layerId)}, '{executionDt?.ToString()?.Replace("'", "''")}', {serviceType}, '{serverName?.ToString()?.Replace("'", "''")}', '{serverIp?.ToString()?.Replace("'", "''")}', {dataSiteId}, {groupId}, {userId}, '{requestIp?.ToString()?.Replace("'", "''")}', '{sessionId?.ToString()?.Replace("'", "''")}', {totalSize}, {totalRequests}, '{uploadFullPath?.ToString()?.Replace("'", "''")}', '{uploadFileName?.ToString()?.Replace("'", "''")}', {fileOriginalSize}, {totalUploaded});{Environment.NewLine}";

            statements.Add(statement);
        }

        if (!statements.Any()) return;

        var batchSize = 1000;

        for (var i = 0; i < statements.Count; i += batchSize)
        {
            var batch = string.Join(Environment.NewLine, statements.Skip(i).Take(batchSize));

            if (!String.IsNullOrEmpty(batch)) dbProvider.RunScript(batch, true);
        }
    }
}
