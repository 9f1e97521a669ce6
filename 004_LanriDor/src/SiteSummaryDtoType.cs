using HotChocolate.Language;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Types;
using IxvaTo.Common;

/// <summary>
/// Represents the GraphQL type definition for the <see cref="SiteSummaryDto"/>.
/// Defines the schema structure for site summary information.
/// </summary>
public class SiteSummaryDtoType : ObjectType<SiteSummaryDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SiteSummaryDto"/>.
    /// Defines the structure, including total sites, site list, and metadata.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SiteSummaryDto> descriptor)
    {
        descriptor.Name("SiteSummary")
            .Description("Provides a summary of sites, including total count, detailed site data, and additional metadata.");

        descriptor.Field(f => f.TotalSites)
            .Description("The total number of sites.");

        // An empty list is valid, but null items are not allowed.
        descriptor.Field(f => f.SiteDtoList)
            .Type<NonNullType<ListType<NonNullType<SiteDtoType>>>>()
            .Description("A collection of detailed site information.");

        // The list itself is nullable, although the property defaults to an empty list.
        descriptor.Field(f => f.ErrorMessages)
            .Type<ListType<NonNullType<StringType>>>()
            .Description("A list of error messages, if any, encountered during the operation.");

        descriptor.Field(f => f.Metadata)
            .Description("Metadata associated with the site summary.");

        // Renamed to storageUsed, so clients query storageUsed, not totalFileSize.
        descriptor.Field(f => f.TotalFileSize)
            .Name("storageUsed")
            .Description("The total file size used across all sites.");
    }
}
