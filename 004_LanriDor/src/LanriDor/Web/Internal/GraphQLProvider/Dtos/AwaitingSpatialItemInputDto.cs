using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the input required to perform and action on an awaiting spatial item process.
/// </summary>
public class AwaitingSpatialItemInputDto
{
    /// <summary>
    /// The name of the spatial item
    /// </summary>
    public required string FileName { get; set; }

    /// <summary>
    /// True if the file is to be saved as a spatial item; otherwise false.
    /// </summary>
    public bool KeepItem { get; set; }
}

/// <summary>
/// Defines the GraphQL input type for a spatial item import process.
/// </summary>
public class AwaitingSpatialItemInputDtoType : InputObjectType<AwaitingSpatialItemInputDto>
{
    /// <summary>
    /// Input for deciding the fate of one scanned file. FileName is required.
    /// </summary>
    protected override void Configure(
        IInputObjectTypeDescriptor<AwaitingSpatialItemInputDto> descriptor)
    {
        descriptor
            .Name("AwaitingSpatialItemInput");

        descriptor
            .Field(t => t.FileName)
            .Description("The name of the scanned file in the data source.");

        // KeepItem is a non-nullable bool, so it must be given in the inferred schema. False means
        // the file is not kept as a spatial item.
        descriptor
            .Field(t => t.KeepItem)
            .Description("Indicates whether to save the file as a spatial item.");
    }
}
