namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// Shared logic of the mutations, registered with the services and handed to Mutations.
    /// </summary>
    public class MutationLogic
    {
    }
}
