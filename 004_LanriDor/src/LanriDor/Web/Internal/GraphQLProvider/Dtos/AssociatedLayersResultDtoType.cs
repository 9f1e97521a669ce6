using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Defines the GraphQL type for <see cref="AssociatedLayersResultDto"/>,
    /// describing how the data should be represented in the schema.
    /// </summary>
    public class AssociatedLayersResultDtoType : ObjectType<AssociatedLayersResultDto>
    {
        protected override void Configure(IObjectTypeDescriptor<AssociatedLayersResultDto> descriptor)
        {
            descriptor.Name("AssociatedLayersResult");
            descriptor.Description("Contains the view access permissions for layers.");

            // The list and its items are nullable in the schema, although the property defaults to
            // an empty list.
            descriptor.Field(t => t.LayersWithAssociations)
                .Name("layersWithAssociations")
                .Description("Mapping of requested layers and their associated layers.")
                .Type<ListType<LayerAssociationType>>();

            // No explicit name is given, so HotChocolate's default naming applies, which gives
            // errorMessage.
            descriptor.Field(t => t.ErrorMessage)
                .Description("Error message if retrieval failed.")
                .Type<StringType>();
        }
    }
}
