using AutoMapper;
using Catalog.Model;
using Newtonsoft.Json;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System.Dynamic;
using System.Linq;

namespace LanriDor.Web.Internal.GraphQLProvider.Helpers;

public partial class MappingProfile : Profile
{
    /// <summary>
    /// Builds the read model for a layer. AutoMapper runs these MapFrom lambdas against a null
    /// check on the member path, so a missing PublishLevelRead or PublishLevelWrite yields a
    /// default access type rather than an exception.
    /// </summary>
    private void MapSpatialItemToLayerDto()
    {
        // Explicit casts narrow or unwrap catalog values to the DTO types; the bool cast assumes
        // IsAutoBlockWidth is set, since casting a null nullable bool throws when the map runs.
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
            .ForMember(dest => dest.Alias1, opt => opt.MapFrom(src => src.LayerAliases.Select(alias => new LayerAliasDto
            {
                RTSPPath = alias.RTSPPath,
                SRT2Path = alias.SRTPath
            }).FirstOrDefault()))
            .ForMember(dest => dest.Alias2, opt => opt.MapFrom(src => src.LayerAliases.Skip(1).Select(alias => new LayerAliasDto
            {
                RTSPPath = alias.RTSPPath,
                SRT2Path = alias.SRTPath
            }).FirstOrDefault()))
            .ForMember(dest => dest.SourceGeoInformation, opt => opt.MapFrom(src => new SourceGeoInformationDto
            {
                Lat = src.SourceGeoInformation.Latitude,
                Lon = src.SourceGeoInformation.Longitude,
                Alt = src.SourceGeoInformation.Altitude,
                GeometryType = src.SourceGeoInformation.GeometryType,
                Wkt = src.SourceGeoInformation.WKT,
                Proj4Text = src.SourceGeoInformation.Proj4Text,
                Wkid = src.SourceGeoInformation.WKID
            }))
            .ForMember(dest => dest.LatLonGeoInformation, opt => opt.MapFrom(src => new SourceGeoInformationDto
            {
                Lat = src.LatLonGeoInformation.Latitude,
                Lon = src.LatLonGeoInformation.Longitude,
                Alt = src.LatLonGeoInformation.Altitude,
                GeometryType = src.LatLonGeoInformation.GeometryType,
                Wkt = src.LatLonGeoInformation.WKT,
                Proj4Text = src.LatLonGeoInformation.Proj4Text,
                Wkid = src.LatLonGeoInformation.WKID
            }))
            .ForMember(dest => dest.DataSource, opt => opt.MapFrom(src => src.DataSource))
            .ForMember(dest => dest.Category, opt => opt.MapFrom(src => src.CategoryItem))
            .ForMember(dest => dest.ReadAccess, opt => opt.MapFrom(src => src.PublishLevelRead))
            .ForMember(dest => dest.WriteAccess, opt => opt.MapFrom(src => src.PublishLevelWrite))
            .ForMember(dest => dest.Owner, opt => opt.MapFrom(src => src.Owner));
    }

    /// <summary>
    /// Reverse map for create and update input. Only the category Id is carried over, so the
    /// resulting Category holds no other data from the input.
    /// </summary>
    private void MapLayerInputDtoToSpatialItem()
    {
        CreateMap<LayerInputDto, SpatialItem>()
            .ForMember(dest => dest.CategoryItem, opt => opt.MapFrom(src => new Category { Id = src.CategoryId }))
            .ForMember(dest => dest.LayerTags, opt => opt.MapFrom(src => src.Tags))
            .ForMember(dest => dest.Metadata, opt => opt.MapFrom(src => src.Metadata))
            .ForMember(dest => dest.ProjectVersionId, opt => opt.MapFrom(src => src.ProjectVersionId))
            .ForMember(dest => dest.SuggestedBlockSize, opt => opt.MapFrom(src => src.SuggestedBlockSize))
            .ForMember(dest => dest.MaximumRequestSize, opt => opt.MapFrom(src => src.MaximumRequestSize))
            .ForMember(dest => dest.IsAutoBlockWidth, opt => opt.MapFrom(src => src.IsAutoBlockWidth))
            .ForMember(dest => dest.SourceGeoInformation, opt => opt.MapFrom(src => new GeographicalInformation
            {
                Latitude = src.SourceGeoInformation.Lat,
                Longitude = src.SourceGeoInformation.Lon,
                Altitude = src.SourceGeoInformation.Alt,
                GeometryType = src.SourceGeoInformation.GeometryType,
                WKT = src.SourceGeoInformation.Wkt,
                Proj4Text = src.SourceGeoInformation.Proj4Text,
                WKID = src.SourceGeoInformation.Wkid
            }))
            .ForMember(dest => dest.LatLonGeoInformation, opt => opt.MapFrom(src => new GeographicalInformation
            {
                Latitude = src.LatLonGeoInformation.Lat,
                Longitude = src.LatLonGeoInformation.Lon,
                Altitude = src.LatLonGeoInformation.Alt,
                GeometryType = src.LatLonGeoInformation.GeometryType,
                WKT = src.LatLonGeoInformation.Wkt,
                Proj4Text = src.LatLonGeoInformation.Proj4Text,
                WKID = src.LatLonGeoInformation.Wkid
            }));
    }

    /// <summary>
    /// Only the Id of DefaultGroup is copied into _Group, so the group's other fields are not taken
    /// from the input. ExpirationDate is renamed to ExpireDate.
    /// </summary>
    private void MapDtoToCatalogUser()
    {
        CreateMap<UserInputDto, CatalogUser>()
            .ForMember(dest => dest.Permission, opt => opt.MapFrom(src => src.Permission))
            .ForMember(dest => dest.ExpireDate, opt => opt.MapFrom(src => src.ExpirationDate))
            .ForMember(dest => dest._Group, opt => opt.MapFrom(src => new CatalogGroup { Id = src.DefaultGroup.Id }));
    }

    /// <summary>
    /// Relies entirely on AutoMapper's name matching, so a property renamed on either side stops
    /// being copied.
    /// </summary>
    private void MapSiteDtoToCatalogSite()
    {
        CreateMap<SiteDto, CatalogSite>();
    }
}
