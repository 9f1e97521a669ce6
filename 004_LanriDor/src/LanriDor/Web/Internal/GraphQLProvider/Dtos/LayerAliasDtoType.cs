using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Maps LayerAliasDto to the GraphQL output type LayerAlias and adds descriptions for Id, Name,
/// Seq, SiteId and IsGlobalAlias.
/// </summary>
public class LayerAliasDtoType : ObjectType<LayerAliasDto>
{
    protected override void Configure(IObjectTypeDescriptor<LayerAliasDto> descriptor)
    {
        descriptor.Name("LayerAlias")
            .Description("Represents a layer alias.");

        // No field is renamed explicitly, so field names follow HotChocolate's default camelCase
        // naming; for example, Seq becomes seq.
        descriptor.Field(f => f.Id)
            .Description("The unique identifier of the layer alias.");

        descriptor.Field(f => f.Name)
            .Description("The name of the layer alias.");

        descriptor.Field(f => f.Seq)
            .Description("The sequence number of the layer alias.");

        descriptor.Field(f => f.SiteId)
            .Description("The identifier of the site associated with the layer alias.");

        descriptor.Field(f => f.IsGlobalAlias)
            .Description("Indicates if the alias is global.");
    }
}
