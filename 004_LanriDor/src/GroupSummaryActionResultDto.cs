/*
 * Defines the payload for a group summary and publishes it as the GroupSummary GraphQL type. The
 * required members make whoever builds the DTO set the group count, the total size and the group
 * list in the object initializer. Error messages start as an empty list, and metadata may stay
 * null. GroupSummaryDtoType exposes all five properties with descriptions.
 */
using System.Collections.Generic;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;

public class GroupSummaryDto
{
    public required long TotalGroups { get; set; }
    public required decimal TotalFileSize { get; set; }
    public required List<GroupDto> GroupDtoList { get; set; }
    /// <summary>
    /// Starts as an empty list so producers can add messages straight away. The nullable annotation
    /// still allows null to be assigned.
    /// </summary>
    public List<string>? ErrorMessages { get; set; } = new List<string>();
    public Metadata? Metadata { get; set; }
}

public class GroupSummaryDtoType : ObjectType<GroupSummaryDto>
{
    protected override void Configure(IObjectTypeDescriptor<GroupSummaryDto> descriptor)
    {
        descriptor
            .Name("GroupSummary")
            .Description(
                "Represents summary data for groups, including total groups, storage usage, and metadata."
            );

        descriptor
            .Field(f => f.TotalGroups)
            .Description("The total number of groups.");
        descriptor
            .Field(f => f.TotalFileSize)
            .Description("The total storage used by all groups, measured in MB.");
        descriptor
            .Field(f => f.GroupDtoList)
            .Description("The list of groups, including their details.");
        descriptor
            .Field(f => f.ErrorMessages)
            .Description(
                "A list of error messages encountered during the operation, if any."
            );
        descriptor
            .Field(f => f.Metadata)
            .Description(
                "Metadata information associated with the group summary."
            );
    }
}
