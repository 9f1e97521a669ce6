using HotChocolate.Language;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL type definition for <see cref="SiteActionResultDto"/>.
/// Provides the schema definition for operations performed on sites.
/// </summary>
public class SiteActionResultDtoType : ObjectType<SiteActionResultDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SiteActionResultDto"/>.
    /// Defines the structure, including details for site-specific action results.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SiteActionResultDto> descriptor)
    {
        // The two lists are separate, so clients cannot rely on an index in one matching the same
        // index in the other.
        descriptor.Name("SiteActionResult")
            .Description("Represents the outcome of an operation involving multiple sites, including success status and site details.");
        
        descriptor.Field(f => f.ActionResultDtoList)
            .Name("actionResultDtoList")
            .Type<NonNullType<ListType<NonNullType<ObjectType<ActionResultDto>>>>>()
            .Description("A list of action results for each site operation.");

        descriptor.Field(f => f.SiteDtoList)
            .Name("siteDtoList")
            .Type<NonNullType<ListType<NonNullType<ObjectType<SiteDto>>>>>()
            .Description("A list of site details involved in the operation.");
    }
}
