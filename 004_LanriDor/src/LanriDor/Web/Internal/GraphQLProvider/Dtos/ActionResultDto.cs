using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Outcome of a single action. Key links the result to the item it concerns. Nothing here requires
/// ErrorMessage or ErrorCode to be set when SuccessStatus is false.
/// </summary>
public class ActionResultDto
{
    /// <summary>
    /// Represents a key or identifier associated with an action result, typically used
    /// to uniquely identify an entity or operation outcome.
    /// </summary>
    public string? Key { get; set; }

    /// <summary>
    /// Indicates whether the operation or action associated with this result was successful.
    /// </summary>
    public bool SuccessStatus { get; set; }

    /// <summary>
    /// Represents an error message providing details about any errors encountered during an action.
    /// </summary>
    /// <remarks>
    /// This property is used to convey additional information about a failure or issue with the result.
    /// It is typically populated when the operation fails, helping to describe the cause or reason for the failure.
    /// </remarks>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Represents an error code identifying the type of error encountered during an action.
    /// </summary>
    public string? ErrorCode { get; set; }
}

/// <summary>
/// Represents the GraphQL type for an ActionResultDto object.
/// It provides details about the GraphQL schema definition for the result object, including its properties.
/// </summary>
public class ActionResultDtoType : ObjectType<ActionResultDto>
{
    /// <summary>
    /// No field sets an explicit type, so HotChocolate infers them. SuccessStatus becomes a
    /// non-null Boolean. Key, ErrorMessage and ErrorCode are nullable strings, so they become
    /// nullable String fields.
    /// </summary>
    protected override void Configure(
        IObjectTypeDescriptor<ActionResultDto> descriptor)
    {
        descriptor
            .Name("ActionResult")
            .Description(
                $"Represents the outcome of an operation, including success status and error message."
            );

        descriptor
            .Field(f => f.SuccessStatus)
            .Description($"Indicates whether the operation was successful.");

        descriptor
            .Field(f => f.ErrorMessage)
            .Description("An optional message providing details about any errors encountered during the action.");

        descriptor
            .Field(f => f.Key)
            .Description($"An optional key to identify the item.");

        descriptor
            .Field(f => f.ErrorCode)
            .Description("An optional error code providing details about any errors encountered during the action.");
    }
}
