using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Data transfer object for specifying view access permissions across different entity types.
    /// </summary>
    public class ViewAccessTypeInputDto
    {
        /// <summary>
        /// A null list and an empty list are distinct values that reach the handler as they are.
        /// </summary>
        public List<long>? SiteViewEntities { get; set; }
        public List<long>? GroupViewEntities { get; set; }
        public List<long>? UserViewEntities { get; set; }
    }
}
