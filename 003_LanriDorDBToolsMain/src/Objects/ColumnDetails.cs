/*
 * Describes one table column: its name, mapped .NET type and owning table.
 */
using System;

namespace LanriDor.DBTools.Main.Objects
{
    public class ColumnDetails
    {
        public string Name { get; set; }
        public Type DBType { get; set; }
        public string TableName { get; set; }
    }
}
