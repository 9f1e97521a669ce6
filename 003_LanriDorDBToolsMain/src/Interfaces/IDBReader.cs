/*
 * Row source: call PrepareTableReader or PrepareQueryReader first, then advance with Read and
 * fetch columns by ordinal, starting at 0; it is disposable.
 */
using System;
using System.Collections.Generic;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.Interfaces;

public interface IDBReader : IDisposable
{
    public void PrepareTableReader(string tableName, List<ColumnDetails> columnNames);
    public void PrepareQueryReader(string query);
    public bool Read();
    public object GetValue(int columnIndex, ColumnDetails sourceColumn, ColumnDetails targetColumn);
    public object GetValue(int columnIndex);
}
