/*
 * Registers AutoMapper maps between the catalog model types and the GraphQL DTOs. Each private
 * method makes one CreateMap call, adding member rules only where names or shapes differ. The four
 * flat limit fields of a site, group or user become one nested ResourceLimitsDto on the way out,
 * and a group input is flattened back on the way in. The static overloads take a member
 * configuration expression, so a ForMember call can pass its options to them and reuse the same
 * resource-limit and permission projections.
 */
using AutoMapper;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Helpers;

/// <summary>
/// The maps the profile's constructor calls that no part of it held. The site, group, permission
/// and resource-limit maps are taken from the other copies of the profile
/// (GraphQLProvider/MappingProfile.cs, Maps/MappingProfile.cs), which stay out of the build.
/// </summary>
public partial class MappingProfile
{
    /// <summary>
    /// The DTO Id comes from the wrapped CatalogItem, not the ServerSite itself. All four
    /// resource-limit values are also read from CatalogItem and packed into a new
    /// ResourceLimitsDto.
    /// </summary>
    private void MapServerSiteToSiteDto() =>
        CreateMap<ServerSite, SiteDto>()
        .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.CatalogItem.Id))
        .ForMember(dest => dest.ExpirationDate, opt => opt.MapFrom(src => src.ExpireDate))
        .ForMember(dest => dest.ResourceLimits, opt => opt.MapFrom(src => new ResourceLimitsDto
        {
            LimitSessionsValue = src.CatalogItem.LimitSessionsValue,
            IsLimitSessions = src.CatalogItem.LimitSessionsFlag,
            IsLimitStorage = src.CatalogItem.LimitStorageFlag,
            LimitStorageValueMB = src.CatalogItem.LimitStorageValueMB
        }));

    /// <summary>
    /// A CatalogSite carries the limit fields itself, so they are read directly. Id has no rule
    /// here and is left to AutoMapper's same-name matching.
    /// </summary>
    private void MapCatalogSiteToSiteDto() =>
        CreateMap<CatalogSite, SiteDto>()
        .ForMember(dest => dest.ExpirationDate, opt => opt.MapFrom(src => src.ExpireDate))
        .ForMember(dest => dest.ResourceLimits, opt => opt.MapFrom(src => new ResourceLimitsDto
        {
            LimitSessionsValue = src.LimitSessionsValue,
            IsLimitSessions = src.LimitSessionsFlag,
            IsLimitStorage = src.LimitStorageFlag,
            LimitStorageValueMB = src.LimitStorageValueMB
        }));

    /// <summary>
    /// The group's data source (<see cref="CatalogGroup._DataSource"/>) is its upload data source.
    /// </summary>
    private void MapGroupInputDtoToCatalogGroup() =>
        CreateMap<GroupInputDto, CatalogGroup>()
        .ForMember(dest => dest.Site, options =>
        {
            // Site is written only when the input carries an Id. When Id is null, PreCondition
            // skips the member and whatever Site the destination already has stays in place.
            options.PreCondition(src => src.Id.HasValue);
            // The site is looked up by name in the settings singleton. If no server site matches,
            // the null-conditional yields null and Site is set to null.
            options.MapFrom((src, dest) => SFSSettings.Instance.GetServerSite(src.SiteName)?.CatalogItem);
        })
        .ForMember(dest => dest._DataSource, options => options.MapFrom(src => new CatalogDataSource { Id = src.UploadDataSourceId }))
        .ForMember(dest => dest.ExpireDate, opt => opt.MapFrom(src => src.ExpirationDate))
        .ForMember(dest => dest.LimitSessionsFlag, opt => opt.MapFrom(src => src.ResourceLimits.IsLimitSessions))
        .ForMember(dest => dest.LimitSessionsValue, opt => opt.MapFrom(src => src.ResourceLimits.LimitSessionsValue))
        .ForMember(dest => dest.LimitStorageFlag, opt => opt.MapFrom(src => src.ResourceLimits.IsLimitStorage))
        .ForMember(dest => dest.LimitStorageValueMB, opt => opt.MapFrom(src => src.ResourceLimits.LimitStorageValueMB));

    /// <summary>
    /// Convention-only map: the members are copied by matching names, with no custom rules.
    /// </summary>
    private void MapCategoryInputDtoToCategory() => CreateMap<CategoryInputDto, Category>();

    private void MapSettingDataInputDtoToSettings() => CreateMap<SettingsKeyValueInputDto, Catalog.Model.Settings>();

    private void MapSettingsToSettingDataDto() => CreateMap<Catalog.Model.Settings, SettingsKeyValueDto>();

    private void MapSettingsToSettigsDataDto() => CreateMap<Catalog.Model.Settings, SettingsKeyValueInputDto>();

    /// <summary>
    /// Convention-only map with no member rules.
    /// </summary>
    private void MapUserPermissionToPermissionDto() => CreateMap<UserPermission, PermissionDto>();

    /// <summary>
    /// The model's Alias becomes the DTO's Name, and the map on the next method reverses this
    /// rename.
    /// </summary>
    private void MapLayerAliasToLayerAliasDto() =>
        CreateMap<LayerAlias, LayerAliasDto>()
        .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Alias));

    /// <summary>
    /// Input Name is written to Alias, mirroring the LayerAlias to LayerAliasDto map.
    /// </summary>
    private void MapLayerAliasInputDtoToLayerAlias() =>
        CreateMap<LayerAliasInputDto, LayerAlias>()
        .ForMember(dest => dest.Alias, opt => opt.MapFrom(src => src.Name));

    /// <summary>
    /// The four flat limit fields of a group are packed into one ResourceLimitsDto. C# overload
    /// resolution picks this version or the CatalogUser one from the type of the expression passed
    /// in.
    /// </summary>
    private static void MapResourceLimitsDtoExpression(IMemberConfigurationExpression<CatalogGroup, GroupDto, ResourceLimitsDto> opt) =>
        opt.MapFrom(src => new ResourceLimitsDto
        {
            LimitSessionsValue = src.LimitSessionsValue,
            IsLimitSessions = src.LimitSessionsFlag,
            IsLimitStorage = src.LimitStorageFlag,
            LimitStorageValueMB = src.LimitStorageValueMB
        });

    /// <summary>
    /// Same projection as the group overload, but typed for CatalogUser to UserDto.
    /// </summary>
    private static void MapResourceLimitsDtoExpression(IMemberConfigurationExpression<CatalogUser, UserDto, ResourceLimitsDto> opt) =>
        opt.MapFrom(src => new ResourceLimitsDto
        {
            LimitSessionsValue = src.LimitSessionsValue,
            IsLimitSessions = src.LimitSessionsFlag,
            IsLimitStorage = src.LimitStorageFlag,
            LimitStorageValueMB = src.LimitStorageValueMB
        });

    /// <summary>
    /// Only Name and Description of the user's Permission are copied into the new
    /// UserPermissionDto.
    /// </summary>
    private static void MapUserPersmissionExpression(IMemberConfigurationExpression<CatalogUser, UserDto, UserPermissionDto> opt) =>
        opt.MapFrom(src => new UserPermissionDto
        {
            Description = src.Permission.Description,
            Name = src.Permission.Name
        });
}
