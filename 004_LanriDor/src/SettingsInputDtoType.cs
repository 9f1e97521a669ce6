using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL input type for the <see cref="SettingsInputDto"/>.
/// Defines the schema structure for providing settings input.
/// </summary>
public class SettingsInputDtoType : InputObjectType<SettingsInputDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsInputDto"/>.
    /// This includes setting descriptions for each field and defining the input structure.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the input type.</param>
    protected override void Configure(IInputObjectTypeDescriptor<SettingsInputDto> descriptor)
    {
        descriptor.Name("SettingsInput")
            .Description("Input type for configuring both site-specific and global server settings.");

        // Non-null: a request without site settings fails validation before any resolver runs.
        descriptor.Field(f => f.SettingsSiteInput)
            .Type<NonNullType<SettingsSiteInputDtoType>>()
            .Description("The site-specific settings configuration.");

        // Nullable on purpose, so a request carrying only site settings is still valid.
        descriptor.Field(f => f.SettingsGlobalInput)
            .Type<SettingsGlobalInputDtoType>()
            .Description("The global settings configuration. Can be null if the user is not a SuperAdmin.");
    }
}
