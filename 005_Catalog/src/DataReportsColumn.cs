using System.Collections.Generic;

/// <summary>
/// Client column names accepted for data reports auto-complete: those the statistics database answers.
/// </summary>
public static class DataReportsColumn
{
    public static class FromClient
    {
        public static readonly HashSet<string> ValidColumns = new HashSet<string>(Catalog.StatisticsAPI.DBManager.AutoCompleteColumns.Keys);
    }
}
