/*
 * Registers two AutoMapper maps within the partial profile. One turns a site input DTO into a
 * catalog site and flattens its nested resource limits into flag and value pairs. The other turns
 * a catalog data source into a DTO and regroups its flat connection fields into one nested object.
 */
using AutoMapper;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using Catalog;
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Helpers;

public partial class MappingProfile : Profile
{
    /// <summary>
    /// Renames the expiry date and lifts each resource-limit setting to its own top-level field on
    /// the catalog site.
    /// </summary>
    private void MapSiteInputDtoToCatalogSite()
    {
        // A null description becomes an empty string. Members not named here are matched by name
        // under AutoMapper's convention.
        CreateMap<SiteInputDto, CatalogSite>()
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Description ?? ""))
            .ForMember(dest => dest.ExpireDate, opt => opt.MapFrom(src => src.ExpirationDate))
            .ForMember(dest => dest.LimitSessionsFlag, opt => opt.MapFrom(src => src.ResourceLimits.IsLimitSessions))
            .ForMember(dest => dest.LimitSessionsValue, opt => opt.MapFrom(src => src.ResourceLimits.LimitSessionsValue))
            .ForMember(dest => dest.LimitStorageFlag, opt => opt.MapFrom(src => src.ResourceLimits.IsLimitStorage))
            .ForMember(dest => dest.LimitStorageValueMB, opt => opt.MapFrom(src => src.ResourceLimits.LimitStorageValueMB));
    }

    /// <summary>
    /// The read and write publish levels come from the Level property of the last read and write
    /// level objects.
    /// </summary>
    private void MapCatalogDataSourceToDataSourceDto()
    {
        // Each mapping builds a new connection string object, while the path field goes to
        // DiskPath instead. DefaultOwner and Site are ignored, so they keep their defaults and
        // config validation does not report them as unmapped.
        CreateMap<CatalogDataSource, DataSourceDto>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.AutoScanPeriod, opt => opt.MapFrom(src => src.AutoScanPeriod))
            .ForMember(dest => dest.ConnectionString, opt => opt.MapFrom(src =>
                new ConnectionStringDto
                {
                    Server = src.ConnServer,
                    Database = src.ConnDatabase,
                    Port = src.ConnPort,
                    ServiceName = src.ConnServiceName,
                    Username = src.ConnUsername,
                    Password = src.ConnPassword
                })
            )
            .ForMember(dest => dest.DataSourceType, opt => opt.MapFrom(src => src.DataSourceType))
            .ForMember(dest => dest.DefaultCategory, opt => opt.MapFrom(src => src.DefaultCategory))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Description))
            .ForMember(dest => dest.DiskPath, opt => opt.MapFrom(src => src.ConnPath))
            .ForMember(dest => dest.IsAutoScan, opt => opt.MapFrom(src => src.AutoScan))
            .ForMember(dest => dest.IsDeleted, opt => opt.MapFrom(src => src.IsDeleted))
            .ForMember(dest => dest.LastScanAt, opt => opt.MapFrom(src => src.LastScanAt))
            .ForMember(dest => dest.publishLevelReadType, opt => opt.MapFrom(src => src.LastReadLevel.Level))
            .ForMember(dest => dest.PublishLevelWriteType, opt => opt.MapFrom(src => src.LastWriteLevel.Level))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
            .ForMember(dest => dest.DefaultOwner, opt => opt.Ignore())
            .ForMember(dest => dest.Site, opt => opt.Ignore());
    }
}
