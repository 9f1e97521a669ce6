/*
 * Registers AutoMapper maps from catalog entities to the GraphQL DTOs. Most maps rely on
 * AutoMapper's name-based member matching. The SpatialItem-to-LayerDto map also builds ReadAccess
 * and WriteAccess from the item's LayerAccessesContext entries, splitting them into site, group
 * and user ID lists by access level. The maps are set up in the constructor, so they exist once
 * this profile is added to a mapper configuration.
 */
using AutoMapper;
using Catalog.Model;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System.Linq;

namespace LanriDor.Web.Internal.GraphQLProvider.AutoMappers
{
    /// <summary>
    /// Automapper configuration class. Handles mapping of the entities to DTOs.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>
        /// Default c-tor
        /// </summary>
        public MappingProfile()
        {
            // These convention maps copy members with matching names. A member that only the
            // destination has is left at its default.
            CreateMap<UserGroup, UsergroupDto>();
            CreateMap<GroupUser, UserGroupRelationDto>();
            CreateMap<Site, SiteDto>();
            CreateMap<ScreenOverlay, ScreenOverlayDto>();
            CreateMap<PresentationLayerMetaData, PresentationLayerMetaDataDto>();
            CreateMap<PresentationLayer, PresentationLayerDto>();
            CreateMap<GetMapDescriptionRequest, GetMapDescriptionRequestDto>();
            CreateMap<GetMapTile, GetMapTileDto>();
            CreateMap<GetMapTileCacheItem, GetMapTileCacheItemDto>();
            // MemberList.Ignore turns off configuration validation for LayerDto's unmapped
            // members. ReadAccess gathers the IDs of entries whose Site, Group or User is set and
            // whose access, cast to int, is exactly Constants.READ, so READ_WRITE entries never
            // appear in the read lists. WriteAccess takes entries at Constants.WRITE or
            // Constants.READ_WRITE. Each list is null, not empty, when the collection is null or
            // nothing matches, and the filter runs twice, once for Count and once for Select. For
            // example, the entries {Site 5, READ}, {Group 7, READ_WRITE} and {User 9, WRITE} give
            // SiteReadEntities [5] with the other read lists null, and GroupWriteEntities [7] and
            // UserWriteEntities [9] with SiteWriteEntities null. An entry with both Site and Group
            // set adds its IDs to both lists.
            CreateMap<SpatialItem, LayerDto>(MemberList.Ignore).ForMember(d => d.ReadAccess, opt => opt.MapFrom(src => new ReadAccessDto()
            {
                SiteReadEntities = src.LayerAccessesContext != null && src.LayerAccessesContext.Where(x => x.Site != null && (int)x.Access.GetAccess() == Constants.READ).Count() > 0 ? src.LayerAccessesContext
                                                                                                                                                                                                     .Where(x => x.Site != null && (int)x.Access.GetAccess() == Constants.READ)
                                                                                                                                                                                                     .Select(x => x.Site.Id).ToList() : null,
                GroupReadEntities = src.LayerAccessesContext != null && src.LayerAccessesContext.Where(x => x.Group != null && (int)x.Access.GetAccess() == Constants.READ).Count() > 0 ? src.LayerAccessesContext
                                                                                                                                                                                                      .Where(x => x.Group != null && (int)x.Access.GetAccess() == Constants.READ)
                                                                                                                                                                                                      .Select(x => x.Group.Id).ToList() : null,
                UserReadEntities = src.LayerAccessesContext != null && src.LayerAccessesContext.Where(x => x.User != null && (int)x.Access.GetAccess() == Constants.READ).Count() > 0 ? src.LayerAccessesContext
                                                                                                                                                                                                     .Where(x => x.User != null && (int)x.Access.GetAccess() == Constants.READ)
                                                                                                                                                                                                     .Select(x => x.User.Id).ToList() : null,
            }))
            .ForMember(d => d.WriteAccess, opt => opt.MapFrom(src => new WriteAccessDto()
            {
                SiteWriteEntities = src.LayerAccessesContext != null && src.LayerAccessesContext.Where(x => x.Site != null && ((int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE)).Count() > 0 ? src.LayerAccessesContext
                                                                                                                                                                                                        .Where(x => x.Site != null && ((int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE))
                                                                                                                                                                                                        .Select(x => x.Site.Id).ToList() : null,
                GroupWriteEntities = src.LayerAccessesContext != null && src.LayerAccessesContext.Where(x => x.Group != null && ((int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE)).Count() > 0 ? src.LayerAccessesContext
                                                                                                                                                                                                         .Where(x => x.Group != null && ((int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE))
                                                                                                                                                                                                         .Select(x => x.Group.Id).ToList() : null,
                UserWriteEntities = src.LayerAccessesContext != null && src.LayerAccessesContext.Where(x => x.User != null && ((int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE)).Count() > 0 ? src.LayerAccessesContext
                                                                                                                                                                                                        .Where(x => x.User != null && ((int)x.Access.GetAccess() == Constants.WRITE || (int)x.Access.GetAccess() == Constants.READ_WRITE))
                                                                                                                                                                                                        .Select(x => x.User.Id).ToList() : null,
            }));
        }
    }
}
