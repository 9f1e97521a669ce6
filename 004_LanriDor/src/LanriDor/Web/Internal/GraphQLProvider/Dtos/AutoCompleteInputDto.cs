using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the input required to perform an autocomplete search operation.
/// </summary>
public class AutoCompleteInputDto
{
    /// <summary>
    /// Gets or sets the name of the webpage.
    /// </summary>
    /// <remarks>
    /// This refers to the type of webpage the autocomplete search is being invoked from.
    /// </remarks>
    public required string PageName { get; set; }

    /// <summary>
    /// Represents the name of the column in which the autocomplete search must be performed.
    /// </summary>
    /// <remarks>
    /// This property specifies the column name, derived from the dataset, that is targeted for the autocomplete functionality.
    /// The column should correspond to a certain field in the entity being queried.
    /// </remarks>
    public required string ColumnName { get; set; }

    /// <summary>
    /// Represents the search string to be used for the autocomplete functionality.
    /// </summary>
    /// <remarks>
    /// This property specifies the text substring to match against entries in the dataset for the specified column.
    /// The autocomplete search operates on the column defined by <see cref="ColumnName"/>, finding partial matches
    /// within the selected field.
    /// </remarks>
    public required string SearchString { get; set; }

    /// <summary>
    /// Represents the maximum number of records to be returned in the result set.
    /// </summary>
    /// <remarks>
    /// This property can be used to limit the number of entries retrieved during an operation,
    /// ensuring the result is not excessively large. If not specified, the default behavior
    /// depends on the implementation of the invoking operation.
    /// </remarks>
    public int? MaxRecords { get; set; }

    /// <summary>
    /// Represents the column name used for sorting the results.
    /// </summary>
    /// <remarks>
    /// This property specifies the column within the dataset to be used for sorting the results.
    /// The column name should match a valid field in the dataset to achieve the desired sorting functionality.
    /// </remarks>
    public string? SortByColumn { get; set; }

    /// <summary>
    /// Indicates whether the order by clause is descending
    /// </summary>
    public bool? IsOrderByDesc { get; set; }

    /// <summary>
    /// Represents a list of unique identifiers to exclude from search results or operations.
    /// </summary>
    /// <remarks>
    /// This property specifies a collection of ID values that should be excluded from the autocomplete
    /// in GraphQL searches. Typically used to filter out specific entities from the result set.
    /// </remarks>
    public List<long>? ExcludeIds { get; set; }

    /// <summary>
    /// Extra filter options for querying layers.
    /// </summary>
    public LayerExtraParametersInput? ExtraParameters { get; set; }
}

/// <summary>
/// Defines the GraphQL input type for an autocomplete search.
/// </summary>
public class AutoCompleteInputDtoType : InputObjectType<AutoCompleteInputDto>
{
    /// <summary>
    /// Input for an autocomplete search. PageName, ColumnName and SearchString are non-nullable
    /// required strings, so the inferred schema makes them mandatory; the other fields are
    /// optional.
    /// </summary>
    protected override void Configure(
        IInputObjectTypeDescriptor<AutoCompleteInputDto> descriptor)
    {
        // Clients use "AutoCompleteInput" in their query variable declarations, so renaming it
        // breaks existing queries.
        descriptor
            .Name("AutoCompleteInput");

        descriptor
            .Field(t => t.PageName)
            .Description("Specifies the name of the entity to search within, based on the current webpage.");

        descriptor
            .Field(t => t.ColumnName)
            .Description("The column in the entity to apply the search on.");

        descriptor
            .Field(t => t.SearchString)
            .Description("The substring to search for anywhere within the specified column.");

        // Nullable and unbounded here. Zero, negative or very large values reach the consumer
        // unchanged.
        descriptor
            .Field(t => t.MaxRecords)
            .Description("Defines the maximum number of records to return in the result set.");

        descriptor
            .Field(t => t.SortByColumn)
            .Description("Specifies the column to use for sorting the results.");

        // Null leaves the sort direction to the consumer; false and null are not the same value.
        descriptor
            .Field(t => t.IsOrderByDesc)
            .Description("Indicates whether the results should be sorted in descending order.");

        // The default makes an omitted ExcludeIds arrive as an empty list. The list type stays
        // nullable, so a client can still send an explicit null, and consumers must handle both.
        descriptor
            .Field(t => t.ExcludeIds)
            .Description(
                "A list of IDs to exclude from the search results. Records with these IDs will not be included."
            )
            .Type<ListType<LongType>>()
            .DefaultValue(new List<long>());

        // Optional, with no default; an omitted value stays null.
        descriptor
            .Field(t => t.ExtraParameters)
            .Description("Extra filter options for querying layers.")
            .Type<LayerExtraParametersInputType>();
    }
}
