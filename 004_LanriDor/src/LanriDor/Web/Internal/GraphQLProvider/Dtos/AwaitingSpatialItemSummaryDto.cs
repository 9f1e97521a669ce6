/*
 * Describes a page of spatial items waiting to be imported, with optional paging metadata. Each
 * item carries its file and data source details, access text, status and default owner.
 */
using Catalog.Model;
using IxvaTo.Common;
using ItemStatus = Catalog.Model.ItemStatus;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents a summary of all awaiting spatial item DTOS
/// </summary>
public class AwaitingSpatialItemSummaryDto
{
    public required List<AwaitingSpatialItemDto> AwaitingSpatialItemList { get; set; }

    public Metadata? Metadata { get; set; }
}

/// <summary>
/// Represents an awaiting spatial item DTO
/// </summary>
public class AwaitingSpatialItemDto
{
    public long Id { get; set; }

    public required string FileName { get; set; }

    public string? FileDescription { get; set; }

    public required string DiskPath { get; set; }

    public required string DataSourceTypeName { get; set; }

    public required string DataSourceName { get; set; }

    public long? FileSize { get; set; }

    public SpatialItemType Type { get; set; }

    public string? ViewAccess { get; set; }

    public string? EditAccess { get; set; }

    /// <summary>
    /// The alias at the top of the file binds ItemStatus to Catalog.Model.ItemStatus. A null value
    /// means no status is set.
    /// </summary>
    public ItemStatus? Status { get; set; }

    public long? DefaultOwnerId { get; set; }

    public required string ScanId { get; set; }

    /// <summary>
    /// DefaultOwner is set separately from DefaultOwnerId, and nothing in this class keeps the two
    /// in step.
    /// </summary>
    public UserDto? DefaultOwner { get; set; }
}
