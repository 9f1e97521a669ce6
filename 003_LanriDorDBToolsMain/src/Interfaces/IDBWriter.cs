/*
 * Bulk-write contract: PrepareBulkCopy names a table and its columns, SetParameterValue fills
 * values by column index, and ExecuteNonQuery and CloseBulkCopy follow. It also toggles foreign
 * keys and triggers, truncates all tables, and commits or rolls back.
 */
using System;
using System.Collections.Generic;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.Interfaces;

public interface IDBWriter : IDisposable
{
    public void PrepareBulkCopy(string tableName, List<ColumnDetails> columnList);
    public void SetParameterValue(int columnIndex, object value);
    public void ExecuteNonQuery();
    public void CloseBulkCopy();
    public void DisableForeignKeys();
    public void EnableForeignKeys();
    public void DisableTriggers();
    public void EnableTriggers();
    public void TruncateAllTables();
    public void BeforeCommit();
    public void Commit();
    public void Rollback();
}
