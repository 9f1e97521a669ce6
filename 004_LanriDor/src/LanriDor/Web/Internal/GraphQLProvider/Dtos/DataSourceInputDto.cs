using Catalog;
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the DataSourceInputDto
/// </summary>
public class DataSourceInputDto
{
    /// <summary>
    /// The unique identifier of the data source that is to be updated.
    /// Set as null when registering new data sources.
    /// </summary>
    public long? Id { get; set; }

    /// <summary>
    /// The name of the data source.
    /// </summary>
    public string? Name { get; set; }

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
    /// The connection string for the data source.
    /// </summary>
    public ConnectionStringInputDto? ConnectionString { get; set; }

    /// <summary>
    /// The default category under which the data source is classified.
    /// </summary>
    public long? DefaultCategoryId { get; set; }

    /// <summary>
    /// The publishing level indicating the scope of read access for the data source.
    /// </summary>
    public PublishLevelType? PublishLevelReadType { get; set; }

    /// <summary>
    /// The publishing level indicating the scope of write access for the data source.
    /// </summary>
    public PublishLevelType? PublishLevelWriteType { get; set; }

    /// <summary>
    /// The default owner assigned to the data source.
    /// </summary>
    public long? DefaultOwnerId { get; set; }

    /// <summary>
    /// Indicates whether the data source is automatically scanned for changes.
    /// </summary>
    public bool IsAutoScan { get; set; }

    /// <summary>
    /// The time period (in minutes) between automatic scans of the data source.
    /// </summary>
    public int AutoScanPeriod { get; set; }

    /// <summary>
    /// This list of users ids with read access.
    /// </summary>
    public ReadAccessDto? ReadAccess { get; set; }

    /// <summary>
    /// This list of the users ids with write access.
    /// </summary>
    public WriteAccessDto? WriteAccess { get; set; }

    /// <summary>
    /// True to trigger the scanning of a datasource to find new spatial items.
    /// </summary>
    public bool? DoScan { get; set; }
}
