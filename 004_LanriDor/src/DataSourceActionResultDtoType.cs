/*
 * Defines the result of data-source operations and maps it to the GraphQL type
 * "dataSourceInputActionResultDtoType". The result holds per-operation action results and the data
 * sources involved, plus an optional list of spatial items awaiting processing and optional
 * metadata.
 */
using System.Collections.Generic;
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;

public class DataSourceActionResultDto
{
    /// <summary>
    /// Only the first two lists are required; AwaitingSpatialItemDtoList and Metadata may be left
    /// out of an initializer, and then they stay null.
    /// </summary>
    required public List<ActionResultDto> ActionResultDtoList { get; set; }
    required public List<DataSourceDto> DataSourceDtoList { get; set; }
    public List<AwaitingSpatialItemDto> AwaitingSpatialItemDtoList { get; set; }
    public Metadata Metadata { get; set; }
}

public class DataSourceActionResultDtoType : ObjectType<DataSourceActionResultDto>
{
    protected override void Configure(IObjectTypeDescriptor<DataSourceActionResultDto> descriptor)
    {
        // The GraphQL name starts in lower case, and clients must use it exactly as written.
        descriptor
            .Name("dataSourceInputActionResultDtoType")
            .Description("Represents the outcome of an operation involving multiple layer Aliases, including success status and user details.");

        descriptor
            .Field(f => f.ActionResultDtoList)
            .Description("A list of action results for each user operation.");

        descriptor
            .Field(f => f.DataSourceDtoList)
            .Description("A list of data sources details involved in the operation.");

        descriptor
            .Field(f => f.AwaitingSpatialItemDtoList)
            .Description("A list of awaiting spatial items");

        // Metadata is typed explicitly with MetadataType instead of being inferred from the
        // Metadata class.
        descriptor
            .Field(f => f.Metadata)
            .Type<MetadataType>()
            .Description("Metadata associated with the access entities summary.");

    }
}
