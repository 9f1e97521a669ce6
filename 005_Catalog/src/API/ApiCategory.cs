using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using NHibernate;
using NHibernate.Mapping;
using NHibernate.Criterion;
using NHibernate.Type;
using Catalog.Model;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Catalog.API
{
    /// <summary>
    /// Static API for working with categories in a catalog site content database.
    /// </summary>
    public static class ApiCategory
    {
        #region Query

        /// <summary>
        /// Executes common query to retrieve categories available for the site.
        /// </summary>
        /// <param name="site">The site to retrieve categories for</param>
        /// <param name="skipRecords">The number of records to skip</param>
        /// <param name="maxRecords">The maximum number of records to return</param>
        /// <returns>A list of requested categories</returns>
        public static async Task<List<Category>> GetCategoriesAsync(CatalogSite site, int? skipRecords = null, int? maxRecords = null)
        {

            // A null site gives null, not an empty list.
            if (site == null) return null;

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // The query runs on a thread-pool thread; the session is disposed only after the
                // awaited task ends, because the await is inside the using block.
                return await Task.Run(() =>
                {
                    DetachedCriteria dCrit = DetachedCriteria.For<Category>()
                        .CreateAlias("Site", "s")
                        .Add(Restrictions.Eq("s.Id", site.Id));

                    // Zero or negative values mean no skip and no limit, the same as null.
                    if (skipRecords != null && skipRecords > 0)
                    {
                        dCrit.SetFirstResult((int)skipRecords);
                    }

                    if (maxRecords != null && maxRecords > 0)
                    {
                        dCrit.SetMaxResults((int)maxRecords);
                    }

                    // Rows come back in no fixed order, so paging across calls is stable only if
                    // the database returns the same order.
                    return new List<Category>(dCrit.GetExecutableCriteria(session).List<Category>());
                });
            }
        }//GetCategoriesAsync

        /// <summary>
        /// Returns single category
        /// </summary>
        /// <param name="siteId">The id of the site</param>
        /// <param name="categoryId">The id of the category</param>
        /// <returns>The category, or null if not found</returns>
        public static async Task<Category> GetCategoryAsync(long siteId, long categoryId)
        {
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                List<Category> categoryList = await Task.Run(() =>
                {
                    return new List<Category>(DetachedCriteria.For<Category>()
                    .CreateAlias("Site", "_Site")
                    .Add(Restrictions.Eq("_Site.Id", siteId))
                    .Add(Restrictions.IdEq(categoryId))
                    .GetExecutableCriteria(session).List<Category>());
                });
                // Null is returned when zero rows match and also when more than one does.
                return (categoryList.Count == 1) ? categoryList.First() : null;
            }
        }

        /// <summary>
        /// Returns single category
        /// </summary>
        /// <param name="siteId">The id of the site</param>
        /// <param name="path">The path of the category</param>
        /// <returns>The category, or null if not found</returns>
        public static async Task<Category> GetCategoryAsync(long siteId, string path)
        {
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                List<Category> categoryList = await Task.Run(() =>
                {
                    return new List<Category>(DetachedCriteria.For<Category>()
                    .CreateAlias("Site", "_Site")
                    .Add(Restrictions.Eq("_Site.Id", siteId))
                    .Add(Restrictions.Eq("Path", path))
                    .GetExecutableCriteria(session).List<Category>());
                });
                // Path is matched exactly, so a path differing only in case may or may not match,
                // depending on the database collation.
                return (categoryList.Count == 1) ? categoryList.First() : null;
            }
        }


        /// <summary>
        /// Returns the category together with all categories below it
        /// </summary>
        /// <param name="category">The root category of the tree</param>
        /// <returns>The category and its subcategories</returns>
        public static async Task<List<Category>> GetAllCategoryTree(Category category)
        {
            // The pattern matches the exact path or the path followed by a backslash and at least
            // one more character. For root A\B it matches A\B and A\B\C but not A\BC. All
            // categories of the site are loaded and filtered in memory; a null category or Path
            // throws.
            return (await GetCategoriesAsync(category.Site)).Where(x => Regex.IsMatch(x.Path, "^" + Regex.Escape(category.Path) + "(.{0}|\\\\.+)$" )).ToList<Category>();
        }
        #endregion



    }//ApiCategory



}
