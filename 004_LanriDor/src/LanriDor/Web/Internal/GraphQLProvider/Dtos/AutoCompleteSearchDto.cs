namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// One autocomplete hit: the matched text and the id of its entity. Both members are nullable, so a
/// hit may have a value but no id.
/// </summary>
public class AutoCompleteSearchDto
{
    /// <summary>
    /// The string value of the autocomplete search result.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// The entity ID associated with the autocomplete search result.
    /// </summary>
    public long? EntityId { get; set; }
}

/// <summary>
/// Defines the GraphQL type for the AutoCompleteSearchDto, representing a result object
/// containing a string value and an entity ID.
/// </summary>
public class AutoCompleteSearchDtoType : HotChocolate.Types.ObjectType<AutoCompleteSearchDto>
{
    protected override void Configure(
        HotChocolate.Types.IObjectTypeDescriptor<AutoCompleteSearchDto> descriptor)
    {
        descriptor
            .Name("AutoCompleteSearch");

        // Explicit StringType keeps the field nullable in the schema.
        descriptor
            .Field(x => x.Value)
            .Type<HotChocolate.Types.StringType>()
            .Description("The string value of the autocomplete search result.");

        // LongType carries the 64-bit id. Being nullable, it may be absent.
        descriptor
            .Field(x => x.EntityId)
            .Type<HotChocolate.Types.LongType>()
            .Description("The entity ID associated with the autocomplete search result.");
    }
}
