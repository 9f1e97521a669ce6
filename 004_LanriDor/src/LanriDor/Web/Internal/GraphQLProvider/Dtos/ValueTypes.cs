namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    /// <summary>
    /// The type of a setting value.
    /// </summary>
    public enum ValueTypes
    {
        Boolean,
        Double,
        String,
        DictionaryStringBool
    }
}
