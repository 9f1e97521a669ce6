using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL input type for the <see cref="SettingsSiteInputDto"/>.
/// Defines the schema structure for updating site-specific settings.
/// </summary>
public class SettingsSiteInputDtoType : InputObjectType<SettingsSiteInputDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsSiteInputDto"/>.
    /// Specifies the fields, their descriptions, and mappings to the input type.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the input type.</param>
    protected override void Configure(IInputObjectTypeDescriptor<SettingsSiteInputDto> descriptor)
    {
        descriptor.Name("SettingsSiteInput")
            .Description("Input type for updating site-specific settings.");

        // Explicit names pin the schema field names, so renaming the C# properties does not change
        // the API.
        descriptor.Field(f => f.IsDracoCompression)
            .Name("isDracoCompression")
            .Type<NonNullType<BooleanType>>()
            .Description("Indicates whether Draco compression is enabled.");

        descriptor.Field(f => f.EnableLayerCategories)
            .Name("enableLayerCategories")
            .Type<NonNullType<BooleanType>>()
            .Description("Indicates whether layer categories are enabled.");

        descriptor.Field(f => f.EnableLayerCategoriesForGuests)
            .Name("enableLayerCategoriesForGuests")
            .Type<BooleanType>()
            .Description("Indicates whether layer categories are enabled for guest users.");

        descriptor.Field(f => f.MaxResponseSize)
            .Name("maxResponseSize")
            .Type<FloatType>()
            .Description("The maximum response size allowed for WFS/WMS requests.");

        descriptor.Field(f => f.Default3DTilesVersion)
            .Name("default3DTilesVersion")
            .Type<StringType>()
            .Description("The default version of 3D tiles to use.");
    }
}
