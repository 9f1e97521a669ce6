/*
 * Declares one schema per catalog table, each implementing ITableSchema by pairing a table name
 * taken from the Tables enum's ToString with a fixed map from column key to the CLR type of that
 * column's values. Keys are either model property names taken with nameof or dotted strings such
 * as resourceLimits.limitSessionsValue. Each map is built once per instance and exposed only
 * through a read-only interface. Every schema is keyed by string except PermissionLevels, which is
 * keyed by the PermissionLevelsColumns enum.
 */
using System;
using System.Collections.Generic;
using Catalog.Model;

namespace Catalog.ColumnsSchema;

public class DataSourceColumnsSchema : ITableSchema<string>
{
    public string TableName { get; } = Tables.DataSources.ToString();

    /// <summary>
    /// Keys use the default case-sensitive string comparer, so a lookup must match a key's exact
    /// casing; nameof keeps this key in step with the model property's name.
    /// </summary>
    private readonly Dictionary<string,Type> _columnTypes = new()
    {
        { nameof(CatalogDataSource.Name), typeof(string) }
    };
    
    /// <summary>
    /// Returns the backing dictionary itself through the read-only interface, not a copy, so every
    /// caller sees the same instance.
    /// </summary>
    public IReadOnlyDictionary<string, Type> ColumnTypes => _columnTypes;
}

public class GroupsColumnsSchema : ITableSchema<string>
{
    public string TableName { get; } = Tables.Groups.ToString();
    /// <summary>
    /// Here LimitStorageValueMB starts with a capital L, unlike the same key in the Sites and Users
    /// schemas; with case-sensitive lookups each key must be requested exactly as written.
    /// </summary>
    private readonly Dictionary<string, Type> _columnTypes = new()
    {
        { nameof(CatalogGroup.Name), typeof(string) },
        { "resourceLimits.limitSessionsValue", typeof(long) },
        { "resourceLimits.LimitStorageValueMB", typeof(long) },
        { "uploadDataSource.name", typeof(string) }
    };
    
    public IReadOnlyDictionary<string, Type> ColumnTypes => _columnTypes;
}

public class LayerAliasColumnsSchema : ITableSchema<string>
{
    public string TableName { get; } = Tables.LayerAlias.ToString();
    private readonly Dictionary<string, Type> _columnTypes = new()
    {
        { nameof(LayerAlias.Alias), typeof(string) }
    };
    
    public IReadOnlyDictionary<string, Type> ColumnTypes => _columnTypes;
}

/// <summary>
/// Keyed by the PermissionLevelsColumns enum rather than by string, so ColumnTypes is typed on that
/// enum and callers look columns up by enum value, not by name.
/// </summary>
public class PermissionLevelsColumnsSchema : ITableSchema<PermissionLevelsColumns>
{
    public string TableName { get; } = Tables.PermissionLevels.ToString();
    private readonly Dictionary<PermissionLevelsColumns, Type> _columnTypes = new()
    {
        {PermissionLevelsColumns.Name, typeof(string)}
    };
    
    public IReadOnlyDictionary<PermissionLevelsColumns, Type> ColumnTypes => _columnTypes;
}

public class SitesColumnsSchema : ITableSchema<string>
{
    public string TableName { get; } = Tables.Sites.ToString();
    private readonly Dictionary<string, Type> _columnTypes = new()
    {
        { nameof(CatalogSite.Name), typeof(string) },
        { "resourceLimits.limitStorageValueMB", typeof(long) },
        { "resourceLimits.limitSessionsValue", typeof(long) }
    };
    
    public IReadOnlyDictionary<string, Type> ColumnTypes => _columnTypes;
}

public class SpatialItemsColumnsSchema : ITableSchema<string>
{
    public string TableName { get; } = Tables.SpatialItems.ToString();
    /// <summary>
    /// The type column maps to System.Enum, so the schema records only that the column holds an
    /// enum value, not which enum it is.
    /// </summary>
    private readonly Dictionary<string, Type> _columnTypes = new()
    {
        { nameof(SpatialItem.Name), typeof(string) },
        { "type", typeof(Enum) },
        { $"{nameof(SpatialItem.Category_Id)}", typeof(long) },
        { $"{nameof(SpatialItem.CategoryPath)}", typeof(string) },
        { "owner.username", typeof(string)}
    };
    
    public IReadOnlyDictionary<string, Type> ColumnTypes => _columnTypes;
}

public class UserColumnsSchema : ITableSchema<string>
{
    public string TableName { get; } = Tables.Users.ToString();
    /// <summary>
    /// Mixes nameof keys, dotted keys and the underscore-joined PermissionLevels_Name;
    /// expirationDate (DateTime) and IsActive (bool) are the only columns of those types in these
    /// schemas.
    /// </summary>
    private readonly Dictionary<string, Type> _columnTypes = new()
    {
        {nameof(CatalogUser.Username), typeof(string)},
        {nameof(CatalogUser.DisplayName), typeof(string)},
        {"resourceLimits.limitSessionsValue", typeof(long)},
        {"resourceLimits.limitStorageValueMB", typeof(long)},
        {"expirationDate", typeof(DateTime)},
        {nameof(CatalogUser.IsActive), typeof(Boolean)},
        {"group.name", typeof(string)},
        {"PermissionLevels_Name", typeof(string)},
        {"permission.description", typeof(string)}
    };

    public IReadOnlyDictionary<string, Type> ColumnTypes => _columnTypes;
}
