namespace LanriDor.Web.Internal.GraphQLProvider
{
    /// <summary>
    /// Access levels as the numbers of Catalog.Model.AccessTypeEnum (View = 1, Edit = 2); a
    /// level holding both is their sum.
    /// </summary>
    public static class Constants
    {
        public const int READ = 1;
        public const int WRITE = 2;
        public const int READ_WRITE = READ + WRITE;
    }
}
