using Catalog;
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a data source DTO
/// </summary>
public class DataSourceDto
{
    /// <summary>
    /// The unique identifier of the data source.
    /// </summary>
    public required long Id { get; set; }

    /// <summary>
    /// The site to which the data source belongs.
    /// </summary>
    public required SiteDto Site { get; set; }

    /// <summary>
    /// The name of the data source.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The type or classification of the data source.
    /// </summary>
    public CatalogDataSourceType? DataSourceType { get; set; }

    /// <summary>
    /// A brief description of the data source.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// The disk path where files or resources related to the data source are stored.
    /// </summary>
    public string? DiskPath { get; set; }

    /// <summary>
    /// Connection string of the data source if the data source is a database.
    /// </summary>
    public ConnectionStringDto? ConnectionString { get; set; }

    /// <summary>
    /// The publishing level indicating the scope of read access for the data source.
    /// </summary>
    public required PublishLevelType publishLevelReadType { get; set; }

    /// <summary>
    /// The publishing level indicating the scope of write access for the data source.
    /// </summary>
    public required PublishLevelType PublishLevelWriteType { get; set; }

    /// <summary>
    /// The default owner assigned to the data source.
    /// </summary>
    public UserDto? DefaultOwner { get; set; }

    /// <summary>
    /// The default category under which the data source is classified.
    /// </summary>
    public CategoryDto? DefaultCategory { get; set; }

    /// <summary>
    /// Indicates whether the data source is automatically scanned for changes.
    /// </summary>
    public required bool IsAutoScan { get; set; }

    /// <summary>
    /// The time period (in minutes) between automatic scans of the data source.
    /// </summary>
    public int AutoScanPeriod { get; set; }

    /// <summary>
    /// Access control details for reading the data source.
    /// </summary>
    public ReadAccessDto? ReadAccess { get; set; } = new();

    /// <summary>
    /// Access control details for writing to the data source.
    /// </summary>
    public WriteAccessDto? WriteAccess { get; set; } = new();

    /// <summary>
    /// Indicates whether the data source has been marked as deleted.
    /// </summary>
    public required bool IsDeleted { get; set; }

    /// <summary>
    /// The timestamp of the last scan performed on the data source.
    /// </summary>
    public DateTime? LastScanAt { get; set; }

    /// <summary>
    /// The unique session identifier associated with the data source.
    /// </summary>
    public Guid? SessionId { get; set; }
}

/// <summary>
/// Represents the GraphQL object type for the DataSourceDto class.
/// </summary>
public class DataSourceDtoType : HotChocolate.Types.ObjectType<DataSourceDto>
{
    /// <summary>
    /// Configures the description and fields of the `DataSource` object type in the GraphQL schema.
    /// This includes defining its purpose and specifying additional descriptions for each of its properties.
    /// </summary>
    /// <param name="descriptor">
    /// The descriptor used to define the properties and metadata of the GraphQL object type for `DataSourceDto`.
    /// </param>
    protected override void Configure(
        HotChocolate.Types.IObjectTypeDescriptor<DataSourceDto> descriptor)
    {
        // Every DataSourceDto property is listed below. Binding is still implicit, so a property
        // added to the DTO appears in the schema even without an entry here.
        descriptor
            .Name("DataSource")
            .Description("Represents a data source entity with its properties and configurations.");

        descriptor
            .Field(f => f.Id)
            .Description("The unique identifier of the data source.");

        // Site is required and non-nullable, so resolvers must always supply a SiteDto. A null
        // here fails the field instead of returning null.
        descriptor
            .Field(f => f.Site)
            .Description("The site to which the data source belongs.");

        descriptor
            .Field(f => f.Name)
            .Description("The name of the data source.");

        // Nullable on output, although DataSourceConnctionInputDto requires a type.
        descriptor
            .Field(f => f.DataSourceType)
            .Description("The type or classification of the data source.");

        descriptor
            .Field(f => f.Description)
            .Description("A brief description of the data source.");

        descriptor
            .Field(f => f.DiskPath)
            .Description("The disk path where files or resources related to the data source are stored.");

        // Expected to be served by the "ConnectionString" type, whose Password field always
        // resolves to null, so the stored password is not returned through this field.
        descriptor
            .Field(f => f.ConnectionString)
            .Description("The connection string used to access the data source.");

        // The property name is already camelCase, so under HotChocolate's naming the field takes
        // the same casing as the write-level field.
        descriptor
            .Field(f => f.publishLevelReadType)
            .Description("The publishing level required to read from the data source.");

        // Both publish levels are required enums, so they are always non-null in the schema.
        descriptor
            .Field(f => f.PublishLevelWriteType)
            .Description("The publishing level required to write to the data source.");

        descriptor
            .Field(f => f.DefaultOwner)
            .Description("The default owner assigned to the data source.");

        descriptor
            .Field(f => f.DefaultCategory)
            .Description("The default category under which the data source is classified.");

        descriptor
            .Field(f => f.IsAutoScan)
            .Description("Indicates whether the data source is automatically scanned for changes.");

        // A plain int with no range check. Zero or negative values pass through, and nothing ties
        // the value to IsAutoScan.
        descriptor
            .Field(f => f.AutoScanPeriod)
            .Description("The time period (in minutes) between automatic scans of the data source.");

        // Deleted data sources are flagged here rather than left out by this type, so consumers
        // must check the flag.
        descriptor
            .Field(f => f.IsDeleted)
            .Description("Indicates whether the data source has been marked as deleted.");

        // Nullable; the DateTime kind is not fixed here.
        descriptor
            .Field(f => f.LastScanAt)
            .Description("The timestamp of the last scan performed on the data source.");

        descriptor
            .Field(f => f.SessionId)
            .Description("The unique session identifier associated with the data source.");

        // ReadAccess and WriteAccess start as new empty instances, so they are non-null unless a
        // mapper assigns null. The schema still declares both as nullable.
        descriptor
            .Field(f => f.ReadAccess)
            .Description("The access control details for reading the data source.");

        descriptor
            .Field(f => f.WriteAccess)
            .Description("The access control details for writing to the data source.");
    }
}
