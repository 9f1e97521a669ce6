namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a user friendly setting item  that will be saved (update)
/// </summary>
public class SettingsKeyValueInputDto
{
	public required string Key { get; set; }
	/// <summary>
	/// The type is nullable while still being required, so the field must be present in the input
	/// but its value may be null.
	/// </summary>
	public required ValueTypes? ValueType { get; set; } //using ? because graphQL have problem converting null
	public required string Value { get; set; }
}
