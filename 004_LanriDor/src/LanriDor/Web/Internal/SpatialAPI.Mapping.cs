/*
 * Configures AutoMapper to turn a SpatialItem into a LayerDto, filling its WriteAccess from the
 * item's LayerAccessesContext entries whose access level, cast to int, equals 2.
 */
using System.Linq;
using System.Web;
using AutoMapper;
using Catalog.Model;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal;

public partial class MappingProfile : Profile
{
    /// <summary>
    /// AutoMapper reads the maps registered here when the profile is added to its configuration.
    /// </summary>
    public MappingProfile()
    {
        // Each list keeps the Site, Group or User ids of entries whose target is non-null and
        // whose level is 2; with no match it is null, not empty. For example, one site entry at
        // level 2 plus one user entry at level 1 gives a single site id, with null group and user
        // lists.
        CreateMap<SpatialItem, LayerDto>()
            .ForMember(dest => dest.WriteAccess,
                opt => opt.MapFrom(src => new WriteAccessDto
                {
                    SiteWriteEntities = src.LayerAccessesContext.Where(x =>
                            x.Site != null
                            && (int)x.Access.GetAccess() == 2)
                        .Count() > 0
                        ? src.LayerAccessesContext.Where(x =>
                                x.Site != null
                                && (int)x.Access.GetAccess() == 2)
                            .Select(y => y.Site.Id).ToList()
                        : null,
                    GroupWriteEntities = src.LayerAccessesContext.Where(x =>
                            x.Group != null
                            && (int)x.Access.GetAccess() == 2)
                        .Count() > 0
                        ? src.LayerAccessesContext.Where(x =>
                                x.Group != null
                                && (int)x.Access.GetAccess() == 2)
                            .Select(y => y.Group.Id).ToList()
                        : null,
                    UserWriteEntities = src.LayerAccessesContext.Where(x =>
                            x.User != null
                            && (int)x.Access.GetAccess() == 2)
                        .Count() > 0
                        ? src.LayerAccessesContext.Where(x =>
                                x.User != null
                                && (int)x.Access.GetAccess() == 2)
                            .Select(y => y.User.Id).ToList()
                        : null
                }));
    }
}
