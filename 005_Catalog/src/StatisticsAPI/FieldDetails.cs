/*
 * Holds metadata for one field: its names, target strings, permitted operation strings, CLR and
 * database types, whether autocomplete applies, and two properties that only code in the same
 * assembly can set.
 */
using System;

namespace Catalog.StatisticsAPI
{
    public class FieldDetails 
    {
        public string Name { get; set; } // field name in Col objects
        public string DisplayName { get; set; }
        public string Target { get; set; }
        public string TargetForAutoComplete { get; set; }
        public string[] AllowedOperations { get; set; }
        public Type FieldType { get; set; }
        public object FieldDBType { get; set; }
        public bool AllowAutoComplete { get; set; }
        public bool AllowedOnlySuperAdmin { get; internal set; }
        public Type EnumType { get; internal set; }
    }
}
