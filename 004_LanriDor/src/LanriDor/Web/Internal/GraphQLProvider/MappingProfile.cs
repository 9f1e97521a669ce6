/*
 * Sets up AutoMapper maps from catalog entities to the GraphQL DTOs. Each map lets AutoMapper copy
 * same-named members by convention and builds one nested member by hand. Groups, users and sites
 * share a ResourceLimitsDto, and data sources gather their connection parts into a
 * ConnectionStringDto.
 */
using Catalog;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider
{
    public class MappingProfile:AutoMapper.Profile
    {
        public MappingProfile()
        {
            // The four flat limit fields become one nested ResourceLimitsDto, and the flags take
            // Is names. For example, LimitStorageFlag true and LimitStorageValueMB 500 give
            // IsLimitStorage true and LimitStorageValueMB 500.
            CreateMap<CatalogGroup, GroupDto>()
                .ForMember(m=>m.ResourceLimits, opt=> opt.MapFrom(src=>new ResourceLimitsDto{
                    LimitSessionsValue = src.LimitSessionsValue,
                    IsLimitSessions=src.LimitSessionsFlag,
                    IsLimitStorage=src.LimitStorageFlag,
                    LimitStorageValueMB=src.LimitStorageValueMB
                }));
            // Only Description and Name of the user's Permission go into the new
            // UserPermissionDto.
            CreateMap<CatalogUser, UserDto>()
                .ForMember(m => m.Permission, opt => opt.MapFrom(src => new UserPermissionDto
                {
                    Description = src.Permission.Description,
                    Name = src.Permission.Name
                }))
                .ForMember(m=>m.ResourceLimits, opt=>opt.MapFrom(src=>new ResourceLimitsDto{
                    LimitSessionsValue = src.LimitSessionsValue,
                    IsLimitSessions=src.LimitSessionsFlag,
                    IsLimitStorage=src.LimitStorageFlag,
                    LimitStorageValueMB=src.LimitStorageValueMB
                }));
            // A ServerSite has its limits read from its CatalogItem, not from fields of its own.
            // It still produces the same SiteDto shape as a CatalogSite.
            CreateMap<ServerSite, SiteDto>()
             .ForMember(m => m.ResourceLimits, opt => opt.MapFrom(src => new ResourceLimitsDto
             {
                 LimitSessionsValue = src.CatalogItem.LimitSessionsValue,
                 IsLimitSessions = src.CatalogItem.LimitSessionsFlag,
                 IsLimitStorage = src.CatalogItem.LimitStorageFlag,
                 LimitStorageValueMB = src.CatalogItem.LimitStorageValueMB
             }));
            CreateMap<CatalogSite, SiteDto>()
             .ForMember(m => m.ResourceLimits, opt => opt.MapFrom(src => new ResourceLimitsDto
             {
                 LimitSessionsValue = src.LimitSessionsValue,
                 IsLimitSessions = src.LimitSessionsFlag,
                 IsLimitStorage = src.LimitStorageFlag,
                 LimitStorageValueMB = src.LimitStorageValueMB
             }));
            // Each null connection part becomes an empty string, so these six DTO strings are
            // never null. For example, a null ConnPort gives Port "".
            CreateMap<CatalogDataSource, DataSourceDto>()
                .ForMember(m=>m.ConnectionString, opt=>opt.MapFrom(src=>new ConnectionStringDto{
                    Database=src.ConnDatabase==null?"":src.ConnDatabase,
                    Password=src.ConnPassword==null?"":src.ConnPassword,
                    Port=src.ConnPort==null?"":src.ConnPort,
                    Server=src.ConnServer==null?"":src.ConnServer,
                    ServiceName=src.ConnServiceName==null?"":src.ConnServiceName,
                    Username=src.ConnUsername==null?"":src.ConnUsername
                }));
        }
    }
}
