using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL input type definition for the <see cref="SettingsKeyValueInputDto"/>.
/// Defines the schema structure used for input settings with key-value pairs.
/// </summary>
public class SettingsKeyValueInputDtoType : InputObjectType<SettingsKeyValueInputDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsKeyValueInputDto"/> class.
    /// Each field is described to ensure proper schema generation for key-value inputs.
    /// </summary>
    /// <param name="descriptor">The descriptor used to define the input type.</param>
    protected override void Configure(IInputObjectTypeDescriptor<SettingsKeyValueInputDto> descriptor)
    {
        // The input omits Placeholder, MinValue and MaxValue, so clients send back only the key,
        // type and value.
        descriptor.Name("SettingsKeyValueInput")
            .Description("Input type representing a key-value pair for system settings.");

        descriptor.Field(f => f.Key)
            .Description("The unique key identifying the setting.");

        // ValueType tells the server how to read Value, so the two must agree for the input to be
        // understood.
        descriptor.Field(f => f.ValueType)
            .Description("The type of the value, such as Boolean, Double, String, or DictionaryStringBool.");

        descriptor.Field(f => f.Value)
            .Description("The value assigned to the setting.");
    }
}
