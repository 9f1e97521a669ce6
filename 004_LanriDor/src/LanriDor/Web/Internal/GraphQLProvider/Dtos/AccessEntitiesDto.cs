using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Access lists for one entity, split by holder kind (site, group, user) and by read or write. Each
/// list is nullable, so null and an empty list are different states here.
/// </summary>
public class AccessEntitiesDto
{
    public long EntityId { get; set; }
    public List<NameIdItemDto>? SitesRead { get; set; }
    public List<NameIdItemDto>? SitesWrite { get; set; }
    public List<NameIdItemDto>? GroupsRead { get; set; }
    public List<NameIdItemDto>? GroupsWrite { get; set; }
    public List<NameIdItemDto>? UsersWrite { get; set; }
    public List<NameIdItemDto>? UsersRead { get; set; }
}

/// <summary>
/// Represents a summarized view of item access entities, including metadata and error messages if any.
/// </summary>
public class AccessEntitiesSummaryDto
{
    /// <summary>
    /// Gets or sets a list of access entities associated with the DTO.
    /// </summary>
    public required List<AccessEntitiesDto> AccessEntitiesList { get; set; } = [];

    /// <summary>
    /// Gets or sets a list of error messages encountered during the DTO operation, if any.
    /// </summary>
    public List<string> ErrorMessages { get; set; } = [];

    /// <summary>
    /// Gets or sets the metadata associated with the DTO.
    /// </summary>
    public Metadata? Metadata { get; set; }
}

/// <summary>
/// Represents the GraphQL object type for AccessEntitiesSummaryDto.
/// </summary>
public class AccessEntitiesSummaryDtoType : ObjectType<AccessEntitiesSummaryDto>
{
    protected override void Configure(
        IObjectTypeDescriptor<AccessEntitiesSummaryDto> descriptor)
    {
        descriptor
            .Name("AccessEntitiesSummary")
            .Description(
                "Represents the summary of access entities, including metadata and error messages if any."
            );

        // Non-null list of non-null items. A null AccessEntitiesList or a null entry is a non-null
        // violation when the field executes, so a resolver must always fill the list, even if only
        // with an empty one.
        descriptor
            .Field(f => f.AccessEntitiesList)
            .Type<NonNullType<ListType<NonNullType<AccessEntitiesDtoType>>>>()
            .Description(
                "A list of access entities providing details about read and write permissions."
            );

        // Declared nullable in the schema, although the property starts as an empty list.
        descriptor
            .Field(f => f.ErrorMessages)
            .Type<ListType<StringType>>()
            .Description(
                "A list of error messages encountered during the operation, if any."
            );

        // Metadata can be null; no default instance is created.
        descriptor
            .Field(f => f.Metadata)
            .Type<MetadataType>()
            .Description("Metadata associated with the access entities summary.");
    }
}
