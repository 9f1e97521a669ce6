/*
 * An AutoMapper profile that converts catalog entities to GraphQL DTOs and DTO inputs back to
 * entities. The constructor registers every map by calling one private helper per
 * source/destination pair, and each helper makes a single CreateMap call. Members that are not
 * configured follow AutoMapper's name-matching convention.
 */
using AutoMapper;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Helpers;

public partial class MappingProfile : Profile
{
    /// <summary>
    /// AutoMapper reads these maps when the profile is added to a mapper configuration. A map that
    /// is not registered here makes Map calls for that type pair fail at runtime.
    /// </summary>
    public MappingProfile()
    {
        #region Maps Catalog Entities to DTO

        MapCatalogDataSourceToDataSourceDto();

        MapCatalogGroupToGroupDto();

        MapCatalogUserToUserDto();

        MapServerSiteToSiteDto();

        MapCatalogSiteToSiteDto();

        MapCategoryToCategoryDto();

        MapSpatialItemToLayerDto();

        #endregion Maps Catalog Entities to DTO

        #region Map DtoInput to Catalog Entity

        MapCategoryInputDtoToCategory();

        MapSiteInputDtoToCatalogSite();

        MapDataSourceInputDtoToCatalogDataSource();

        MapLayerInputDtoToSpatialItem();

        MapDtoToCatalogUser();

        MapSiteDtoToCatalogSite();

        MapGroupInputDtoToCatalogGroup();

        MapSettingDataInputDtoToSettings();

        MapSettingsToSettingDataDto();

        MapSettingsToSettigsDataDto();

        MapUserPermissionToPermissionDto();

        MapLayerAliasToLayerAliasDto();

        MapLayerAliasInputDtoToLayerAlias();

        MapDataSourceConnectionInputDtoToCatalogDataSource();

        MapDataSourceInputDtoToDataSourceConnectionDto();

        #endregion Map DtoInput to Catalog Entity
    }

    /// <summary>
    /// Name is read from NameDecoded rather than a same-named source member, so the DTO exposes the
    /// decoded text.
    /// </summary>
    private void MapCategoryToCategoryDto() =>
        CreateMap<Catalog.Model.Category, CategoryDto>()
        .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.NameDecoded));

    /// <summary>
    /// Site and UploadDataSource are ignored, so this map leaves them at their defaults and
    /// configuration validation does not report them as unmapped. ResourceLimits is built by the
    /// shared MapResourceLimitsDtoExpression.
    /// </summary>
    private void MapCatalogGroupToGroupDto() =>
        CreateMap<Catalog.Model.CatalogGroup, GroupDto>()
        .ForMember(dest => dest.ExpirationDate, opt => opt.MapFrom(src => src.ExpireDate))
        .ForMember(dest => dest.ExpirationDate, opt => opt.MapFrom(src => src.ExpireDate))
        .ForMember(dest => dest.TotalFileSize, opt => opt.MapFrom(src => src.TotalFileSize))
        .ForMember(dest => dest.ResourceLimits, MapResourceLimitsDtoExpression)
        .ForMember(dest => dest.Site, opt => opt.Ignore())
        .ForMember(dest => dest.UploadDataSource, opt => opt.Ignore());

    /// <summary>
    /// Only ExpireDate and PasswordChangeRequired differ in name from their targets. Permission is
    /// built by MapUserPersmissionExpression, and Site is ignored so it stays at its default.
    /// </summary>
    private void MapCatalogUserToUserDto() =>
        CreateMap<Catalog.Model.CatalogUser, UserDto>()
        .ForMember(dest => dest.AllowNotifications, opt => opt.MapFrom(src => src.AllowNotifications))
        .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.DisplayName))
        .ForMember(dest => dest.ExpirationDate, opt => opt.MapFrom(src => src.ExpireDate))
        .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.DateCreated))
        .ForMember(dest => dest.IsActive, opt => opt.MapFrom(src => src.IsActive))
        .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
        .ForMember(dest => dest.IsPasswordChangeRequired, opt => opt.MapFrom(src => src.PasswordChangeRequired))
        .ForMember(dest => dest.Permission, MapUserPersmissionExpression)
        .ForMember(dest => dest.ResourceLimits, MapResourceLimitsDtoExpression)
        .ForMember(dest => dest.String1, opt => opt.MapFrom(src => src.String1))
        .ForMember(dest => dest.String2, opt => opt.MapFrom(src => src.String2))
        .ForMember(dest => dest.Username, opt => opt.MapFrom(src => src.Username))
        .ForMember(dest => dest.IsSGCloudUser, opt => opt.MapFrom(src => src.IsSGCloudUser))
        .ForMember(dest => dest.Site, opt => opt.Ignore());
}
