namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// Whether a data source is being created or updated.
    /// </summary>
    public enum CreateUpdateAction
    {
        Create,
        Update
    }
}
