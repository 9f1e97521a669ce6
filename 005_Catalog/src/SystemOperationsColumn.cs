using System.Collections.Generic;

/// <summary>
/// Client column names accepted for system operations auto-complete: those the messages database answers.
/// </summary>
public static class SystemOperationsColumn
{
    public static class FromClient
    {
        public static readonly HashSet<string> ValidColumns = new HashSet<string>(Catalog.MessagesAPI.DBManager.AutoCompleteColumns.Keys);
    }
}
