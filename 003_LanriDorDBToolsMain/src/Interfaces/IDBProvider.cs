/*
 * Operations on one database: create, drop and existence checks, running scripts, listing tables
 * and columns, and getting readers and writers. It also reports its engine type and connection
 * string, which the custom actions reuse to open a Catalog reader.
 */
using System.Collections.Generic;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.Interfaces;

public interface IDBProvider
{
    public string GetVersion();
    public void DropDB();
    public bool IsDBExists();
    public void CreateEmptyDB();
    public void RunScript(string script, bool useTransaction = false);
    public Dictionary<string, List<ColumnDetails>> GetAllTablesAndColumns();
    public IDBReader GetDBReader();
    public IDBWriter GetDBWriter();
    public DBType GetDBType();
    public string GetOriginalConnString();
}
