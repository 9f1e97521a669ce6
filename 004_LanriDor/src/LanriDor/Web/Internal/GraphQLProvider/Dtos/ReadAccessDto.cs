using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Represents a Data Transfer Object (DTO) for specifying read access permissions across different entities, such as sites, groups, and users.
    /// </summary>
    public class ReadAccessDto
    {
        /// <summary>
        /// Gets or sets the list of site IDs that are granted read access.
        /// </summary>
        public List<long>? SiteReadEntities { get; set; }

        /// <summary>
        /// Gets or sets the list of group IDs that are granted read access.
        /// </summary>
        public List<long>? GroupReadEntities { get; set; }

        /// <summary>
        /// Gets or sets the list of user IDs that are granted read access.
        /// </summary>
        public List<long>? UserReadEntities { get; set; }
    }
}
