/*
 * Holds one setting as a key with an optional string value, plus an optional type, placeholder,
 * integer bounds and a global-scope flag.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a setting item.
/// </summary>
public class SettingsKeyValueDto
{
    public required string Key { get; set; }

    public string? Value { get; set; }

    public string? ValueType { get; set; }

    public string? Placeholder { get; set; }

    public int? MinValue { get; set; }

    public int? MaxValue { get; set; }

    public bool IsGlobalSetting { get; set; }
}
