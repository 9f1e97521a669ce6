using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL type definition for the <see cref="SettingsKeyValueDto"/>.
/// Defines the schema and structure of the settings key-value entries in GraphQL.
/// </summary>
public class SettingsKeyValueDtoType : ObjectType<SettingsKeyValueDto>
{
    /// <summary>
    /// Configures the GraphQL object type for the <see cref="SettingsKeyValueDto"/> by defining its fields and descriptions.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SettingsKeyValueDto> descriptor)
    {
        // No Name call, so HotChocolate infers the schema type name from the CLR type with its
        // default naming.
        descriptor.Field(f => f.Key)
            .Description("The unique identifier of the setting.");

        descriptor.Field(f => f.Value)
            .Description("The value assigned to the setting.");

        descriptor.Field(f => f.ValueType)
            .Description("The data type of the setting's value.");

        descriptor.Field(f => f.Placeholder)
            .Description("A placeholder to guide input for the setting.");

        // MinValue and MaxValue only bound numeric settings; for other value types clients should
        // expect them to be meaningless.
        descriptor.Field(f => f.MinValue)
            .Description("The minimum acceptable value for numeric settings.");

        descriptor.Field(f => f.MaxValue)
            .Description("The maximum acceptable value for numeric settings.");
    }
}
