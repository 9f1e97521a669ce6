/*
 * Registers AutoMapper maps that turn GraphQL input objects for layers, users and groups into
 * catalog model objects. Related objects such as category, group and data source are referenced by
 * new instances that carry only an Id, and bounding boxes are copied corner by corner.
 */
using Catalog.Model;
using AutoMapper;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;


namespace LanriDor.Web.Internal.GraphQLProvider.Maps;

public partial class MappingProfile : Profile
{

    public MappingProfile()
    {
        // Each geo block maps to null when its source is null, and a present block with a null
        // bounding box keeps a null Region; Category is given only the Id taken from CategoryId.
        CreateMap<LayerInputDto, SpatialItem>()
            .ForMember(dest => dest.Category, opt => opt.MapFrom(src => new Category { Id = src.CategoryId.Value }))
            .ForMember(dest => dest.SourceGeoInformation, opt => opt.MapFrom(src => src.SourceGeoInformation == null ? null : new GeographicalInformation()
            {
                BoundingBox = src.SourceGeoInformation.BoundingBox == null ? null : new Region()
                {
                    BottomRightX = src.SourceGeoInformation.BoundingBox.BottomRightX,
                    BottomRightY = src.SourceGeoInformation.BoundingBox.BottomRightY,
                    TopLeftX = src.SourceGeoInformation.BoundingBox.TopLeftX,
                    TopLeftY = src.SourceGeoInformation.BoundingBox.TopLeftY
                }
            }))
            .ForMember(dest => dest.LatLonGeoInformation, opt => opt.MapFrom(src => src.LatLonGeoInformation == null ? null : new GeographicalInformation()
            {
                BoundingBox = src.LatLonGeoInformation.BoundingBox == null ? null : new Region()
                {
                    BottomRightX = src.LatLonGeoInformation.BoundingBox.BottomRightX,
                    BottomRightY = src.LatLonGeoInformation.BoundingBox.BottomRightY,
                    TopLeftX = src.LatLonGeoInformation.BoundingBox.TopLeftX,
                    TopLeftY = src.LatLonGeoInformation.BoundingBox.TopLeftY
                }
            }))
            ;

        // Permission is built from the nullable input value, and Group is a bare reference holding
        // only GroupId.
        CreateMap<UserInputDto, CatalogUser>()
            .ForMember(dest => dest.Permission, opt => opt.MapFrom(src => new UserPermission(src.Permission.Value)))
            .ForMember(dest => dest.Group, opt => opt.MapFrom(src => new CatalogGroup { Id = src.GroupId }));

        CreateMap<GroupInputDto, CatalogGroup>()
            .ForMember(dest => dest.Site, options =>
            {
                // Site is set only when the input carries an Id, so otherwise the destination Site
                // is left as it was, and a site name the settings do not know yields null.
                options.PreCondition(src => src.Id.HasValue);
                // The site is the one the input names.
                options.MapFrom((src, dest) => LanriDor.Settings.SFSSettings.Instance.GetServerSite(src.SiteName)?.CatalogItem);
            })
            .ForMember(dest => dest.UploadDataSource, options => options.MapFrom(src => new CatalogDataSource { Id = src.UploadDataSourceId }));
    }
}
