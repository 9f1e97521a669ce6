namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// Represents a permission entity with a unique numeric identifier and a string name.
    /// </summary>
    public class PermissionDto
    {
        /// <summary>
        /// Both members are required, so object initializers must set them or compilation fails.
        /// </summary>
        public required long Id { get; set; }
        public required string Name { get; set; }
    }
}
