/*
 * Serves as the layer query and maintenance part of CatalogAPI. It builds NHibernate criteria for
 * SpatialItem and ProjectVersionings rows, and each query runs in its own short-lived stateless
 * session whose results are copied into a list before the session closes. GetLayers combines site,
 * ownership, group, data source, free-text query, bounding box, category, sorting and paging
 * filters into one criteria. IsSimpleQuery and IsQueryValid screen user query text before it
 * reaches ConvertQueryToCriterion. The block-width helpers turn a layer's extent and feature count
 * into a tiling level, then snap the width to a value from BLOCK_WIDTH_VALUES. Separately, access
 * lists are merged per layer and spatial indexes for shapefiles are rebuilt when stale.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using System.Linq;
using Catalog.API;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Data;
using Newtonsoft.Json.Serialization;
using System.IO;
using Newtonsoft.Json;
using NHibernate.Context;
using System.Web;
using NHibernate;
using Catalog.Adapter;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using IxvaTo.Common;
using System.Security.Cryptography;

namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        /// <summary>
        /// Loads the existing accesses for every given layer in one call and blocks on the async
        /// result. It then hands each layer to the per-layer overload, once for read and once for
        /// write. A null entity string skips that access type entirely. The returned list is the
        /// one loaded here and passed to the overload.
        /// </summary>
        public List<LayerAccess> HandleAccesses(List<SpatialItem> layers, bool isAdminUser, string readSelectedEntities, string writeSelectedEntities, List<LayerAccess> layerAccessesToAdd, List<LayerAccess> layerAccessesToRemove)
        {
            List<LayerAccess> layerAccesses = GetLayerAccessesAsync(layers.Select(x => x.Id).ToList(), null, null, null, true).GetAwaiter().GetResult();

            foreach (SpatialItem item in layers)
            {
                if (readSelectedEntities != null)
                {
                    // ParseEntities runs again for every layer, so each call to the overload gets
                    // its own parsed list.
                    HandleAccesses(item, ParseEntities(readSelectedEntities), layerAccesses, LayerAccessType.Read, isAdminUser, layerAccessesToAdd, layerAccessesToRemove);
                }
                if (writeSelectedEntities != null)
                {
                    HandleAccesses(item, ParseEntities(writeSelectedEntities), layerAccesses, LayerAccessType.Write, isAdminUser, layerAccessesToAdd, layerAccessesToRemove);
                }
            }
            return layerAccesses;
        }


        /// <summary>
        /// Rebuilds the .qix spatial index beside a shapefile only when needed. Null items, items
        /// without a path and non-.shp files are ignored. Any exception is logged rather than
        /// thrown, so callers never see a failure.
        /// </summary>
        public void RebuildIndexIfNeeded(SpatialItem item)
        {
            if (item == null)
            {
                return;
            }

            try
            {
                string fullPath = item.GetFullPath();
                if (string.IsNullOrEmpty(fullPath))
                    return;

                string extension = Path.GetExtension(fullPath);

                // The comparison lowercases the extension, so ".SHP" is also treated as a
                // shapefile.
                if (extension == null || extension.ToLower() != ".shp")
                {
                    return;
                }

                // The index path is the shapefile path with its extension swapped, for example
                // "roads.shp" becomes "roads.qix".
                string indexFile = Path.ChangeExtension(fullPath, ".qix");

                // if index file exists and is newer than shape file, don't re-create it.
                if (File.Exists(indexFile) && File.GetLastWriteTime(indexFile) >= File.GetLastWriteTime(fullPath))
                {
                    return;
                }

                SGScannerAdapter.RebuildIndexForShapeFile(item);
            }
            catch (Exception exc)
            {
                LanriDor.Logger.Error("Failed to build index to layer " + item.CatalogIDDescription, exc);
            }
        }


        /// <summary>
        /// Database-backed sources always count as transactional. Scanner and upload sources count
        /// only when the path ends in .gpkg or .sqlite, in any case. A null path, or one with no
        /// extension, gives false.
        /// </summary>
        public static bool IsTransactionalLayer(CatalogDataSourceType dsType, string layerPath = null)
        {
            switch (dsType)
            {
                case CatalogDataSourceType.OracleSpatialDatabase:
                case CatalogDataSourceType.SqlServer:
                case CatalogDataSourceType.PostgreSqlSpatialDatabase:
                    return true;
                case CatalogDataSourceType.SG_Scanner:
                case CatalogDataSourceType.SG_Upload:
                    if (layerPath != null)
                    {
                        return (Path.GetExtension(layerPath).ToLower() == ".gpkg" || Path.GetExtension(layerPath).ToLower() == ".sqlite");
                    }
                    return false;
                default:
                    return false;
            }
        }


        /// <summary>
        /// Uses the item's lat/lon box when it has extent in at least one axis. A box whose corners
        /// coincide on both axes gets the fixed default width instead. Either result is then
        /// snapped to the nearest allowed width.
        /// </summary>
        public static long CalcBlockWidth(SpatialItem item)
        {
            long blockWidth;
            if (item.LatLonBoundingBox.BottomRightX != item.LatLonBoundingBox.TopLeftX ||
                item.LatLonBoundingBox.BottomRightY != item.LatLonBoundingBox.TopLeftY)
            {
                blockWidth = CalcBlockWidth(item.LatLonBoundingBox.Width, item.LatLonBoundingBox.Height,
                                item.FeatureCount);
            }
            else
            {
                blockWidth = 20037500;
            }
            blockWidth = NormilizeBlockWidth(blockWidth);

            return blockWidth;
        }

        /// <summary>
        /// The old width is WorldSize divided by 2 to the power of the size-based level, so level 3
        /// gives WorldSize/8. The density-based width replaces it when there are features. Both
        /// levels are computed with isLatLon true, while the division here always uses WorldSize.
        /// </summary>
        public static long CalcBlockWidth(double width, double height, long featureCount)
        {
            long oldBw = (long)(WorldSize / Math.Pow(2, GetLevel_Old(width, height, true)));
            long newBw = 0;
            // Skipping the new level at zero features avoids dividing by a zero count in
            // GetLevel_New.
            if (featureCount != 0)
            {
                newBw = (long)(WorldSize / Math.Pow(2, GetLevel_New(width, height, featureCount, true)));
            }

            // The old width is also used when the new width truncates to zero after the cast.
            return newBw != 0 ? newBw : oldBw;

        }

        /// <summary>
        /// Estimates the extent one block should cover from the mean of width and height, divided
        /// by the feature count and scaled by NumOfFearuresPerBlock. The level is log2 of world
        /// size over that extent, rounded, minus one, then clamped to 0..23. For example, a ratio
        /// of 64 gives log2 6, so the level is 5.
        /// </summary>
        public static int GetLevel_New(double width, double height, long featureCount, bool isLatLon)
        {
            // A zero featureCount is not guarded here; the caller avoids passing it.
            double avgSize = (width + height) / 2 / featureCount * NumOfFearuresPerBlock;
            if (avgSize == 0)
            {
                // A zero extent (width plus height equal to zero) would make the ratio infinite,
                // so the deepest level, 23, is returned directly.
                return 23;
            }

            // Math.Round uses banker's rounding by default, so a log of exactly 2.5 rounds to 2
            // before the minus one is applied.
            return Math.Max(Math.Min((int)Math.Round(Math.Log((isLatLon ? LatlonWorldSize : WorldSize) / (avgSize), 2)) - 1, 23), 0);
        }

        /// <summary>
        /// Uses the larger side only and ignores density. For example, a world-to-extent ratio of
        /// 100 gives log2 about 6.64, which rounds to level 7. The result is clamped to 0..23, and
        /// 23 is used when both sides are zero.
        /// </summary>
        public static int GetLevel_Old(double width, double height, bool isLatLon)
        {
            double maxSize = System.Math.Max(width, height);
            if (maxSize == 0)
            {
                return 23;
            }
            return Math.Max(Math.Min((int)Math.Round(Math.Log((isLatLon ? LatlonWorldSize : WorldSize) / maxSize, 2)), 23), 0);
        }

        /// <summary>
        /// Picks the positive table value with the smallest absolute distance to the input. OrderBy
        /// is stable, so on a tie the value met first in the dictionary's enumeration wins. First
        /// throws if the table holds no positive value.
        /// </summary>
        public static long NormilizeBlockWidth(long value)
        {
            return BLOCK_WIDTH_VALUES.Values.Where(y => y > 0).OrderBy(x => Math.Abs(x - value)).First();
        }

        /// Updates the given layer in the DB with the new path (relative) and file size
        public void UpdateLayerWithFileRepositoryDetails(SpatialItem sp, string newRelativePath, long newFileSize, string flyContainedLayersArray, bool doUpdate = true)
        {
            // The in-memory item is always changed, even when doUpdate is false, so callers that
            // skip the update still see the new values.
            sp.RelativePath = newRelativePath;
            sp.FileSize = newFileSize;
            sp.FlyContainedLayersArray = flyContainedLayersArray;
            if (doUpdate)
            {
                UpdateLayers(new List<SpatialItem>(new List<SpatialItem> { sp }));
            }
        }

        /// <summary>
        /// Returns one item, not a list: the first row of the given type that belongs to the
        /// resource folder with this id. No order is applied, so with several matches the chosen
        /// row depends on the database. Returns null when nothing matches.
        /// </summary>
        public SpatialItem GetLayersByDatasourceIdAndType(long dataFolderId, SpatialItemType type)
        {
            List<SpatialItem> items = new List<SpatialItem>();
            DetachedCriteria criteria = DetachedCriteria.For<SpatialItem>()
                                                        .CreateAlias("ResourcesFolderId", "rfi", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                        .Add(Restrictions.IsNotNull("ResourcesFolderId"))
                                                        .Add(Restrictions.Eq("rfi.Id", dataFolderId))
                                                        .Add(Restrictions.Eq("Type", type));
            // The stateless session is disposed at the end of the using block, so the query
            // results are copied into a new list inside it.
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                items = new List<SpatialItem>(criteria.GetExecutableCriteria(session).List<SpatialItem>());
            }
            if (items.Count() <= 0)
            {
                return null;
            }
            return items.First();
        }

        /// <summary>
        /// Each non-null or non-zero argument adds one more AND condition to a single criteria.
        /// Deleted layers and the excluded types are always filtered out. The data source alias is
        /// an inner join, so layers without a data source never appear. The alias joins are left
        /// outer joins, so layers without aliases are kept.
        /// </summary>
        public List<SpatialItem> GetLayers(CatalogSite site, CatalogDataSource ds = null, string query = null, string bbox = null,
                                           long groupId = 0, long ownerId = 0, Dictionary<string, FieldDetails> fieldsTranslate = null,
                                           string sortExpression = null, string sortDirection = null, bool includeCommonLayers = false,
                                           long? categoryId = null, int? skipRecords = null, int? maxRecords = null, string sortByColumn = "",
                                           bool? isOrderByDesc = false)
        {
            List<SpatialItem> retList = new List<SpatialItem>();
            var finalCriteria = DetachedCriteria.For<SpatialItem>()
                                                .CreateAlias("ItemUser", "iu")
                                                .CreateAlias("iu.Site", "ius")
                                                .CreateAlias("iu._Group", "iug")
                                                .CreateAlias("dataSource", "ds", NHibernate.SqlCommand.JoinType.InnerJoin)
                                                .CreateAlias("Alias1", "a1", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                .CreateAlias("Alias2", "a2", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            // Without a site, layers from every site are returned. With a site, its own layers are
            // included, and when includeCommonLayers is set, so are default-site layers whose read
            // publish level is SelectedList.
            if (site != null)
            {
                Junction conditions = Restrictions.Disjunction().Add(Restrictions.Eq("ius.Id", site.Id));
                if (includeCommonLayers)
                {
                    conditions = conditions.Add(Restrictions.Conjunction().Add(Restrictions.Eq("ius.Id", GetDefaultSite().Id)).Add(Restrictions.Eq("PublishLevelRead", new PublishLevel().SetType(PublishLevelType.SelectedList))));
                }
                finalCriteria = finalCriteria.Add(conditions);
            }

            finalCriteria = finalCriteria.Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true)));
            finalCriteria = SpatialLayersExcludedTypes(finalCriteria);
            if (ds != null)
            {
                finalCriteria = finalCriteria.Add(Restrictions.Eq("ds.Id", ds.Id));
            }
            if (groupId != 0)
            {
                finalCriteria = finalCriteria.Add(Restrictions.Eq("iug.Id", groupId));
            }
            if (ownerId != 0)
            {
                finalCriteria = finalCriteria.Add(Restrictions.Eq("iu.Id", ownerId));
            }
            if (!string.IsNullOrEmpty(query))
            {
                // Rewrites each " like value" as " * %value% ", keeping the value as given if it
                // already holds a %. For example, "name like road" becomes "name * %road% ". The
                // value stops at a space or a closing bracket, so "(name like road)" keeps its
                // bracket.
                query = Regex.Replace(query, " like ([^) ]+)", m => { return " * " + (m.Groups[1].Value.Contains("%") ? m.Groups[1].Value : ("%" + m.Groups[1].Value.Trim() + "%")) + " "; }, RegexOptions.IgnoreCase);
                // Single quotes are doubled after the like rewrite, so a value such as O'Hara
                // reaches ConvertQueryToCriterion as O''Hara.
                query = Regex.Replace(query, @"'", @"''");
                finalCriteria = finalCriteria.Add(ConvertQueryToCriterion(query, fieldsTranslate));
            }
            if (bbox != null)
            {
                // Expects the text "bbox=x0,y0,x1,y1,mode", where mode is containbyandcross or
                // intersect in any case. If the text does not match, no spatial filter is added
                // and no error is raised. float.Parse throws if a matched part is not a number.
                Match match = Regex.Match(bbox, @"bbox[=]([^,]+)[,]([^,]+)[,]([^,]+)[,]([^,]+)[,](containbyandcross|intersect)", RegexOptions.IgnoreCase);

                if (match.Success == true)
                {
                    var x0 = float.Parse((match.Groups[1].Value), CultureInfo.InvariantCulture);
                    var x1 = float.Parse((match.Groups[3].Value), CultureInfo.InvariantCulture);
                    // Corners may come in either order. For example, x0=10 and x1=4 give minx 4
                    // and width 6, so maxx is 10. Likewise y0=20 and y1=8 give miny 8 and maxy 20.
                    var resultx = Math.Min(x0, x1);
                    var widthx = Math.Abs(x0 - x1);

                    var y0 = float.Parse((match.Groups[2].Value), CultureInfo.InvariantCulture);
                    var y1 = float.Parse((match.Groups[4].Value), CultureInfo.InvariantCulture);
                    var resulty = Math.Min(y0, y1);
                    var widthy = Math.Abs(y0 - y1);

                    // The bounds are written straight into raw SQL fragments with invariant
                    // formatting, so a decimal point is always used whatever the server culture.
                    if (match.Groups[5].Value.ToLower() == "containbyandcross")
                    {
                        //containbyandcross
                        //LatLonUpperLeftX <= minx AND maxx <= LatLonBottomRightX AND LatLonBottomRightY <= miny AND maxy <= LatLonUpperLeftY
                        finalCriteria = finalCriteria.Add(Restrictions.Conjunction().Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"LatLonUpperLeftX <= { resultx }")), new object[0], new NHibernate.Type.IType[0]))
                                                      .Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"{ resultx + widthx } <= LatLonBottomRightX")), new object[0], new NHibernate.Type.IType[0]))
                                                      .Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"LatLonBottomRightY <= { resulty }")), new object[0], new NHibernate.Type.IType[0]))
                                                      .Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"{ resulty + widthy } <= LatLonUpperLeftY")), new object[0], new NHibernate.Type.IType[0])));
                    }
                    else if (match.Groups[5].Value.ToLower() == "intersect")
                    {
                        // intersect
                        //  minx< LatLonBottomRightX AND LatLonUpperLeftX < maxx AND miny<LatLonUpperLeftY AND LatLonBottomRightY<maxy
                        finalCriteria = finalCriteria.Add(Restrictions.Conjunction().Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"{ resultx } < LatLonBottomRightX")), new object[0], new NHibernate.Type.IType[0]))
                                                      .Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"LatLonUpperLeftX < { resultx + widthx }")), new object[0], new NHibernate.Type.IType[0]))
                                                      .Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"{ resulty } < LatLonUpperLeftY")), new object[0], new NHibernate.Type.IType[0]))
                                                      .Add(new NHibernate.Criterion.SQLCriterion(new NHibernate.SqlCommand.SqlString(FormattableString.Invariant($"LatLonBottomRightY < { resulty + widthy }")), new object[0], new NHibernate.Type.IType[0])));
                    }
                }
            }

            // A category id below 1 selects only uncategorised layers. A positive id matches the
            // category and every category in its tree. If the category is not found, the id list
            // stays empty.
            if (categoryId != null)
            {
                if (categoryId < 1)
                {
                    finalCriteria = finalCriteria.Add(Restrictions.IsNull("CategoryItem"));
                }
                else
                {
                    List<long> categoryTreeIds = new List<long>();
                    if ((categoryId != null) && (categoryId > 0))
                    {
                        Category category = GetCategory(categoryId.Value);
                        if (category != null)
                        {
                            categoryTreeIds = GetAllCategoryTree(category).Select(x => x.Id).ToList();
                        }
                    }
                    finalCriteria = finalCriteria.Add(Restrictions.Conjunction()
                            .Add(Restrictions.IsNotNull("CategoryItem"))
                            .Add(Restrictions.In("CategoryItem", categoryTreeIds)));
                }
            }


            // sortExpression sets the primary order; any direction text other than "Descending"
            // sorts ascending. Without it, rows are ordered by Id so that paging stays repeatable.
            if (!string.IsNullOrEmpty(sortExpression))
            {
                finalCriteria = finalCriteria.AddOrder(sortDirection == "Descending" ? Order.Desc(sortExpression) : Order.Asc(sortExpression));
            }
            else
            {
                finalCriteria = finalCriteria.AddOrder(Order.Asc("Id"));
            }

            // A skip or max of zero or less is ignored, so it means no offset or no limit.
            if (skipRecords != null)
            {
                if (skipRecords > 0)
                {
                    finalCriteria.SetFirstResult((int)skipRecords);
                }
            }

            if (maxRecords != null)
            {
                if (maxRecords > 0)
                {
                    finalCriteria.SetMaxResults((int)maxRecords);
                }
            }
            // This order is added after the one above, so sortByColumn acts only as a secondary
            // sort key.
            if (!string.IsNullOrEmpty(sortByColumn))
            {
                finalCriteria = finalCriteria.AddOrder(isOrderByDesc.GetValueOrDefault() ? Order.Desc(sortByColumn) : Order.Asc(sortByColumn));
            }

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                retList = new List<SpatialItem>(finalCriteria.GetExecutableCriteria(session).List<SpatialItem>());
            }
            return retList;
        }

        /// <summary>
        /// Removes four item types from every query that passes through here. Each is added as its
        /// own NOT condition, so all four must fail to match for a row to stay.
        /// </summary>
        private DetachedCriteria SpatialLayersExcludedTypes(DetachedCriteria criteria)
        {
            criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("Type", SpatialItemType.Unsupported)));
            criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("Type", SpatialItemType.OSM)));
            criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("Type", SpatialItemType.ResourcesFolder)));
            criteria = criteria.Add(Restrictions.Not(Restrictions.Eq("Type", SpatialItemType.TerraExplorerProjectMobile)));
            return criteria;
        }


        /// <summary>
        /// Returns only ids: layers owned by the given site, plus layers on other sites whose read
        /// publish level equals the given type. A type filter is added when a type is given.
        /// </summary>
        public List<long> GetLayerIdsBySiteOrPublishLevel(CatalogSite catalogSite, PublishLevelType publishLevel, SpatialItemType? type = null)
        {
            List<long> items = new List<long>();

            AbstractCriterion conditions = Restrictions.Or(Restrictions.Eq("ius.Id", catalogSite.Id), Restrictions.And(Restrictions.Not(Restrictions.Eq("ius.Id", catalogSite.Id)), Restrictions.Eq("PublishLevelRead", new PublishLevel().SetType(publishLevel))));

            DetachedCriteria finalCriteria;

            if (type != null)
            {
                // A combined flag value is expanded into its single flags for an IN test. When
                // expansion yields nothing, the value itself is used so the filter never becomes
                // an empty IN.
                List<SpatialItemType> itemsList = Catalog.API.EnumHelper.GetCombinedEnumFlags(type.Value);
                if (itemsList.Count == 0)
                {
                    itemsList.Add(type.Value);
                }
                conditions = Restrictions.And(conditions, Restrictions.In("Type", itemsList.ToArray()));
            }

            finalCriteria = DetachedCriteria.For<SpatialItem>()
                .SetProjection(Projections.Property<SpatialItem>(si => si.Id))
                .CreateAlias("ItemUser", "iu")
                .CreateAlias("iu.Site", "ius")
                .Add(conditions);
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                items = new List<long>(finalCriteria.GetExecutableCriteria(session).List<long>());
            }
            return items;
        }


        /// <summary>
        /// The folder join is a left outer join, but the equality test on its id still drops items
        /// that have no folder.
        /// </summary>
        public List<SpatialItem> GetLayersByResourceFolder(long resourceFolderId)
        {
            List<SpatialItem> items = new List<SpatialItem>();

            var finalCriteria = NHibernate.Criterion.DetachedCriteria.For<SpatialItem>()
                .CreateAlias("ResourcesFolderId", "rf", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.Eq("rf.Id", resourceFolderId));

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                items = new List<SpatialItem>(finalCriteria.GetExecutableCriteria(session).List<SpatialItem>());
            }
            return items;
        }

        /// <summary>
        /// Get list of layers found by resource folder id's
        /// </summary>
        /// <param name="resourceFolderIds"> Id's of resource folder </param>
        public List<SpatialItem> GetLayersByResourceFolder(List<long> resourceFolderIds)
        {
            List<SpatialItem> items = new List<SpatialItem>();

            var finalCriteria = NHibernate.Criterion.DetachedCriteria.For<SpatialItem>()
                .CreateAlias("ResourcesFolderId", "rf", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.In("rf.Id", resourceFolderIds));

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                items = new List<SpatialItem>(finalCriteria.GetExecutableCriteria(session).List<SpatialItem>());
            }
            return items;
        }


        /// <summary>
        /// Each alias is either "site:alias", which matches the site name plus Alias1 or Alias2, or
        /// a bare alias that matches either alias field on any site. All comparisons ignore case,
        /// and every entry is ORed together. For example, "main:roads" matches site main with alias
        /// roads.
        /// </summary>
        public List<SpatialItem> GetLayersByAliases(List<string> aliases)
        {
            List<SpatialItem> retList = new List<SpatialItem>();

            AbstractCriterion rootConditions = null;

            foreach (var alias in aliases)
            {
                if (!string.IsNullOrEmpty(alias?.Trim()))
                {
                    AbstractCriterion conditions;
                    // RemoveEmptyEntries means ":roads" splits to a single word and is treated as
                    // a bare alias. Entries with more than one colon produce three or more words
                    // and are skipped.
                    string[] words = alias.Trim().Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 2)
                    {
                        conditions = Restrictions.And(
                            Restrictions.Eq("s.Name", words[0]).IgnoreCase(),
                            Restrictions.Or(
                                Restrictions.Eq("a1.Alias", words[1]).IgnoreCase(),
                                Restrictions.Eq("a2.Alias", words[1]).IgnoreCase()));
                    }
                    else if (words.Length == 1)
                    {
                        conditions = Restrictions.Or(
                            Restrictions.Eq("a1.Alias", words[0]).IgnoreCase(),
                            Restrictions.Eq("a2.Alias", words[0]).IgnoreCase());
                    }
                    else
                    {
                        continue;
                    }
                    if (rootConditions == null)
                    {
                        rootConditions = conditions;
                    }
                    else
                    {
                        rootConditions = Restrictions.Or(rootConditions, conditions);
                    }
                }
            }

            // If every entry was blank or skipped, an empty list is returned without querying,
            // because an empty OR would have no condition.
            if (rootConditions == null)
            {
                return retList;
            }

            var finalCriteria = DetachedCriteria.For<SpatialItem>()
                                                .CreateAlias("ItemUser", "u")
                                                .CreateAlias("u.Site", "s")
                                                .CreateAlias("Alias1", "a1", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                .CreateAlias("Alias2", "a2", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                .Add(rootConditions);
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                retList = new List<SpatialItem>(finalCriteria.GetExecutableCriteria(session).List<SpatialItem>());
            }

            return retList;
        }

        /// <summary>
        /// Treats text as a simple search when, after trimming, it contains no space, &lt;, &gt; or
        /// =, or when it is wrapped in double quotes. For example, "roads" and "\"main roads\"" are
        /// simple, while "name = x" is not. Null or blank text is not simple.
        /// </summary>
        public bool IsSimpleQuery(string query)
        {
            if (query == null || query.Trim() == "")
            {
                return false;
            }
            return (Regex.IsMatch(query.Trim(), @"[ <>=]") == false || (query.Trim().StartsWith("\"") && query.Trim().EndsWith("\"")));
        }

        /// <summary>
        /// Checks a query by running the same like rewrite and conversion that GetLayers uses. Any
        /// exception counts as invalid. Blank or null text counts as valid, which matches GetLayers
        /// skipping the query filter for it.
        /// </summary>
        public bool IsQueryValid(string query, Dictionary<string, FieldDetails> fieldsTranslate = null)
        {
            try
            {
                if (query == null || query.Trim() == "")
                {
                    return true;
                }
                // This pattern stops only at a space and does not double quotes, unlike the
                // rewrite in GetLayers.
                query = Regex.Replace(query, " like ([^ ]+)", m => { return " * " + (m.Groups[1].Value.Contains("%") ? m.Groups[1].Value : ("%" + m.Groups[1].Value.Trim() + "%")) + " "; }, RegexOptions.IgnoreCase);
                var result = ConvertQueryToCriterion(query, fieldsTranslate);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts round brackets in order of position. It returns false for null text or when the
        /// first bracket is a closing one. Otherwise it returns true only when the numbers of
        /// opening and closing brackets are equal.
        /// </summary>
        private bool IsWellBrackets(string expr)
        {
            if (expr == null)
            {
                return false;
            }

            int balance = 0;
            var brackets = Regex.Matches(expr, @"[()]").Cast<Match>().OrderBy(x => x.Index).ToList();
            if (brackets.Count > 0 && brackets[0].Value == ")")
            {
                return false;
            }
            foreach (var bracket in brackets)
            {
                if (bracket.Value == "(")
                {
                    balance++;
                }
                else
                {
                    balance--;
                }
            }
            return balance == 0;
        }

        /// <summary>
        /// Looks up a single version by primary key and returns null when there is no such row.
        /// </summary>
        public ProjectVersionings GetProjectVersion(long projectVersionId)
        {
            List<ProjectVersionings> retList = new List<ProjectVersionings>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                retList = new List<ProjectVersionings>(DetachedCriteria.For<ProjectVersionings>().Add(Restrictions.IdEq(projectVersionId)).GetExecutableCriteria(session).List<ProjectVersionings>());
            }
            return retList.FirstOrDefault();
        }

        /// <summary>
        /// Joins each version to its catalog item and returns every version linked to the given
        /// layer id, or an empty list.
        /// </summary>
        public List<ProjectVersionings> GetProjectVersionsByLayer(long layerId)
        {
            List<ProjectVersionings> retList = new List<ProjectVersionings>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                retList = new List<ProjectVersionings>(DetachedCriteria.For<ProjectVersionings>().CreateAlias("CatalogItem", "sp").Add(Restrictions.Eq("sp.Id", layerId)).GetExecutableCriteria(session).List<ProjectVersionings>());
            }
            return retList;
        }

        public void RemoveProjectVersions(List<long> fileRepositoryIds)
        {
            List<ProjectVersionings> retList = new List<ProjectVersionings>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                retList = new List<ProjectVersionings>(DetachedCriteria.For<ProjectVersionings>().CreateAlias("FileRepository", "fr").Add(Restrictions.In("fr.Id", fileRepositoryIds)).GetExecutableCriteria(session).List<ProjectVersionings>());
            }
        }

        /// <summary>
        /// Returns the layer with this id unless it is flagged deleted. Both a missing row and a
        /// deleted one give null.
        /// </summary>
        public SpatialItem GetLayer(long catalogId)
        {
            List<SpatialItem> retList = new List<SpatialItem>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                retList = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>().Add(Restrictions.IdEq(catalogId)).Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true))).GetExecutableCriteria(session).List<SpatialItem>());
            }
            return retList.FirstOrDefault();
        }
    }
}
