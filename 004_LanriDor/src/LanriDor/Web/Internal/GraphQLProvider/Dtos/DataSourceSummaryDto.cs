using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a summary of a data source object
/// </summary>
public class DataSourceSummaryDto
{
    /// <summary>
    /// Gets or sets the list of DataSourceDto
    /// </summary>
    public required List<DataSourceDto> DataSourceDtoList { get; set; }

    /// <summary>
    /// Gets or sets the list of DataSourceOwnersDto
    /// </summary>
    public required List<UserDto> DataSourceOwnersDto { get; set; }

    /// <summary>
    /// Gets or sets the list of LayerCategoriesDto
    /// </summary>
    public required List<CategoryDto> LayerCategoriesDto { get; set; }

    /// <summary>
    /// Gets or sets the list of DataSourceTypes.
    /// </summary>
    public required List<KeyValuePair<string, string>> DataSourceTypes { get; set; }

    /// <summary>
    /// Gets or sets the list of error messages encountered during the operation.
    /// </summary>
    public List<string> ErrorMessages { get; set; } = [];

    /// <summary>
    /// Gets or sets the metadata associated with the DTO.
    /// </summary>
    public Metadata? Metadata { get; set; }

    /// <summary>
    /// The total number of data sources.
    /// </summary>
    public long TotalDataSources { get; set; }

    /// <summary>
    /// The settings data
    /// </summary>
    public SettingsDto? Settings { get; set; }
}

/// <summary>
/// Represents the GraphQL object type for the DataSourceSummaryDto class.
/// </summary>
public class DataSourceSummaryDtoType : HotChocolate.Types.ObjectType<DataSourceSummaryDto>
{
    /// <summary>
    /// Configures the `DataSourceSummaryDtoType` object type schema.
    /// This method defines the structure of the object type in the GraphQL schema,
    /// including the name, description, and field configurations.
    /// </summary>
    /// <param name="descriptor">The object type descriptor used to configure the schema.</param>
    protected override void Configure(
        HotChocolate.Types.IObjectTypeDescriptor<DataSourceSummaryDto> descriptor)
    {
        // Bundles the data sources with their lookup lists: owners, categories and type pairs. The
        // four lists are required, so they are non-null but may be empty.
        descriptor
            .Name("DataSourceSummary")
            .Description("Represents a summary of data sources, their categories, owners, and metadata.");

        // Set independently of DataSourceDtoList, so it is not derived from that list's count and
        // need not equal it.
        descriptor
            .Field(f => f.TotalDataSources)
            .Description("The total number of data sources.");

        descriptor
            .Field(f => f.DataSourceDtoList)
            .Description("The list of detailed data source DTOs.");

        descriptor
            .Field(f => f.DataSourceOwnersDto)
            .Description("The list of owners associated with the data sources.");

        descriptor
            .Field(f => f.LayerCategoriesDto)
            .Description("The list of categories associated with the layers in the data sources.");

        // HotChocolate exposes each KeyValuePair<string, string> as an object with key and value
        // fields, not as a map.
        descriptor
            .Field(f => f.DataSourceTypes)
            .Description("A list of key-value pairs representing the types of data sources.");

        // Errors are reported inside the result rather than as GraphQL errors. The list defaults
        // to empty, so no errors means an empty list, not null.
        descriptor
            .Field(f => f.ErrorMessages)
            .Description("A list of error messages encountered during the operation, if any.");

        descriptor
            .Field(f => f.Metadata)
            .Description("Metadata information associated with the data sources.");

        // Settings may be null.
        descriptor
            .Field(f => f.Settings)
            .Description("Settings information associated with the data sources.");        
    }
}
