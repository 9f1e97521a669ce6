using System.Threading.Tasks;

namespace Catalog.Model
{
    /// <summary>
    /// Background reader of notifications stored in the catalog, started by CatalogAPI.Init. The
    /// catalog schema holds no notifications table, so there is nothing to read.
    /// </summary>
    public static class HttpNotificationsHandler
    {
        public static Task GetNotificationsFromDB()
        {
            return Task.CompletedTask;
        }
    }
}
