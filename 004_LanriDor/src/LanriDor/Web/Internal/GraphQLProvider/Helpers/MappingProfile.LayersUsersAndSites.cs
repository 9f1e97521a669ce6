/*
 * AutoMapper profile part that converts between catalog model objects and the GraphQL DTOs: stored
 * layers become LayerDto for output, LayerInputDto becomes a SpatialItem for writes, and user and
 * site inputs become CatalogUser and CatalogSite. Each private method registers one map with
 * CreateMap, so a map exists only once its method has run while the profile is being built.
 * Members not named in a ForMember call are filled by AutoMapper's usual matching by name.
 */
using AutoMapper;
using Catalog.Model;
using Newtonsoft.Json;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System.Dynamic;
using System.Collections.Generic;
using System.Linq;

namespace LanriDor.Web.Internal.GraphQLProvider.Helpers;

public partial class MappingProfile : Profile
{
    /// <summary>
    /// Builds the outgoing layer shape. Numeric and flag members are cast to the DTO's types, the
    /// publish levels become PublishLevelType by casting their Id, and read and write access lists
    /// are split out of LayerAccessesContext through AccessIds.
    /// </summary>
    private void MapSpatialItemToLayerDto()
    {
        // Both geographic members are assembled inline, not through a nested map, and both use
        // SourceGeoInformationDto; WellKnownText is renamed Wkt and IsWKTFull is renamed
        // IsFullWkt.
        CreateMap<SpatialItem, LayerDto>()
            .ForMember(dest => dest.CatalogID, opt => opt.MapFrom(src => src.CatalogIDDescription))
            .ForMember(dest => dest.ProjectVersionId, opt => opt.MapFrom(src => (long)src.ProjectVersionId))
            .ForMember(dest => dest.SuggestedBlockSize, opt => opt.MapFrom(src => (double)src.SuggestedBlockSize))
            .ForMember(dest => dest.MaximumRequestSize, opt => opt.MapFrom(src => (double)src.MaximumRequestSize))
            .ForMember(dest => dest.IsAutoBlockWidth, opt => opt.MapFrom(src => (bool)src.IsAutoBlockWidth))
            .ForMember(dest => dest.CreatedAt, opt => opt.MapFrom(src => src.LayerCreatedAt))
            .ForMember(dest => dest.ModifiedAt, opt => opt.MapFrom(src => src.LayerModifiedAt))
            .ForMember(dest => dest.DeletedAt, opt => opt.MapFrom(src => src.DeletedAt))
            .ForMember(dest => dest.Tags, opt => opt.MapFrom(src => src.LayerTags))
            .ForMember(dest => dest.NoCache, opt => opt.MapFrom(src => src.NoCache))
            .ForMember(dest => dest.PublishLevelWriteType, opt => opt.MapFrom(src => (Catalog.Model.PublishLevelType)src.PublishLevelWrite.Id))
            .ForMember(dest => dest.PublishLevelReadType, opt => opt.MapFrom(src => (Catalog.Model.PublishLevelType)src.PublishLevelRead.Id))
            .ForMember(dest => dest.Alias1, opt => opt.MapFrom(src => src.Alias1))
            .ForMember(dest => dest.Alias2, opt => opt.MapFrom(src => src.Alias2))
            .ForMember(dest => dest.SourceGeoInformation, opt => opt.MapFrom(src => new SourceGeoInformationDto
            {
                BoundingBox = new BoundingBoxDto
                {
                    TopLeftX = src.SourceGeoInformation.BoundingBox.TopLeftX,
                    TopLeftY = src.SourceGeoInformation.BoundingBox.TopLeftY,
                    BottomRightX = src.SourceGeoInformation.BoundingBox.BottomRightX,
                    BottomRightY = src.SourceGeoInformation.BoundingBox.BottomRightY
                },
                ProjectionSource = new SpatialReferenceDto
                {
                    Description = src.SourceGeoInformation.ProjectionSource.Description,
                    Wkt = src.SourceGeoInformation.ProjectionSource.WellKnownText,
                    IsFullWkt = src.SourceGeoInformation.ProjectionSource.IsWKTFull
                }
            }))
            .ForMember(dest => dest.LatLonGeoInformation, opt => opt.MapFrom(src => new SourceGeoInformationDto
            {
                BoundingBox = new BoundingBoxDto
                {
                    TopLeftX = src.LatLonGeoInformation.BoundingBox.TopLeftX,
                    TopLeftY = src.LatLonGeoInformation.BoundingBox.TopLeftY,
                    BottomRightX = src.LatLonGeoInformation.BoundingBox.BottomRightX,
                    BottomRightY = src.LatLonGeoInformation.BoundingBox.BottomRightY
                },
                ProjectionSource = new SpatialReferenceDto
                {
                    Description = src.LatLonGeoInformation.ProjectionSource.Description,
                    Wkt = src.LatLonGeoInformation.ProjectionSource.WellKnownText,
                    IsFullWkt = src.LatLonGeoInformation.ProjectionSource.IsWKTFull
                }
            }))
            .ForMember(dest => dest.DataSource, opt => opt.MapFrom(src => src.dataSource))
            .ForMember(dest => dest.Category, opt => opt.MapFrom(src => src.CategoryItem))
            .ForMember(dest => dest.ReadAccess, opt => opt.MapFrom(src => new ReadAccessDto
            {
                SiteReadEntities = AccessIds(src.LayerAccessesContext, x => x.Site, false),
                GroupReadEntities = AccessIds(src.LayerAccessesContext, x => x.Group, false),
                UserReadEntities = AccessIds(src.LayerAccessesContext, x => x.User, false)
            }))
            .ForMember(dest => dest.WriteAccess, opt => opt.MapFrom(src => new WriteAccessDto
            {
                SiteWriteEntities = AccessIds(src.LayerAccessesContext, x => x.Site, true),
                GroupWriteEntities = AccessIds(src.LayerAccessesContext, x => x.Group, true),
                UserWriteEntities = AccessIds(src.LayerAccessesContext, x => x.User, true)
            }))
            .ForMember(dest => dest.Owner, opt => opt.MapFrom(src => src.ItemUser));
    }

    /// <summary>
    /// The ids of the sites, groups or users whose access entries on the layer (LayerAccessesContext)
    /// match: READ entries for read, WRITE or READ_WRITE entries for write. Null when none match.
    /// </summary>
    private static List<long> AccessIds(List<LayerAccess> accesses, System.Func<LayerAccess, Entity> entity, bool write)
    {
        // An entry is counted only when the selector finds an entity on it, so a user entry never
        // appears in the site list. Example: entries site 5 READ, site 7 READ_WRITE and group 3
        // WRITE give [5] for sites when write is false and [7] for sites when write is true. A
        // READ_WRITE entry is therefore listed for write but not for read. Duplicate ids are kept,
        // and a null accesses list short-circuits to null.
        var ids = accesses?.Where(x => entity(x) != null && (write
                ? (int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE
                : (int)x.Access.GetAccess() == Constants.READ))
            .Select(x => entity(x).Id).ToList();
        // An empty match is turned into null, so the DTO carries null rather than an empty list,
        // the same result as a null accesses list.
        return ids?.Count > 0 ? ids : null;
    }

    /// <summary>
    /// Builds the model for a layer write. Geographic input carries only the bounding box, and the
    /// projection is not set by this map.
    /// </summary>
    private void MapLayerInputDtoToSpatialItem()
    {
        // A missing CategoryId becomes a Category with Id 0. Each geographic member becomes null
        // when either the input object or its BoundingBox is null. Otherwise a Region is built
        // from top-left X and Y followed by bottom-right X and Y.
        CreateMap<LayerInputDto, SpatialItem>()
            .ForMember(dest => dest.CategoryItem, opt => opt.MapFrom(src => new Category { Id = src.CategoryId ?? 0 }))
            .ForMember(dest => dest.LayerTags, opt => opt.MapFrom(src => src.Tags))
            .ForMember(dest => dest.Metadata, opt => opt.MapFrom(src => src.Metadata))
            .ForMember(dest => dest.ProjectVersionId, opt => opt.MapFrom(src => src.ProjectVersionId))
            .ForMember(dest => dest.SuggestedBlockSize, opt => opt.MapFrom(src => src.SuggestedBlockSize))
            .ForMember(dest => dest.MaximumRequestSize, opt => opt.MapFrom(src => src.MaximumRequestSize))
            .ForMember(dest => dest.IsAutoBlockWidth, opt => opt.MapFrom(src => src.IsAutoBlockWidth))
            .ForMember(dest => dest.SourceGeoInformation, opt => opt.MapFrom(src => src.SourceGeoInformation == null || src.SourceGeoInformation.BoundingBox == null ? null : new GeographicalInformation
            {
                BoundingBox = new Region(src.SourceGeoInformation.BoundingBox.TopLeftX, src.SourceGeoInformation.BoundingBox.TopLeftY,
                    src.SourceGeoInformation.BoundingBox.BottomRightX, src.SourceGeoInformation.BoundingBox.BottomRightY)
            }))
            .ForMember(dest => dest.LatLonGeoInformation, opt => opt.MapFrom(src => src.LatLonGeoInformation == null || src.LatLonGeoInformation.BoundingBox == null ? null : new GeographicalInformation
            {
                BoundingBox = new Region(src.LatLonGeoInformation.BoundingBox.TopLeftX, src.LatLonGeoInformation.BoundingBox.TopLeftY,
                    src.LatLonGeoInformation.BoundingBox.BottomRightX, src.LatLonGeoInformation.BoundingBox.BottomRightY)
            }));
    }

    /// <summary>
    /// Only the GroupId is copied into _Group, so the group's other fields are not taken
    /// from the input. ExpirationDate is renamed to ExpireDate.
    /// </summary>
    private void MapDtoToCatalogUser()
    {
        // Permission is mapped explicitly. The remaining CatalogUser members rely on matching by
        // name.
        CreateMap<UserInputDto, CatalogUser>()
            .ForMember(dest => dest.Permission, opt => opt.MapFrom(src => src.Permission))
            .ForMember(dest => dest.ExpireDate, opt => opt.MapFrom(src => src.ExpirationDate))
            .ForMember(dest => dest._Group, opt => opt.MapFrom(src => new CatalogGroup { Id = src.GroupId }));
    }

    private void MapSiteDtoToCatalogSite()
    {
        // There is no configuration here, so every member is copied by name alone. A member
        // renamed on either side stops being copied unless the configuration is validated.
        CreateMap<SiteDto, CatalogSite>();
    }
}
