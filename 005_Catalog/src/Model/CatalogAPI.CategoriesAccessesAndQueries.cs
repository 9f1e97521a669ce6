/*
 * Manages a catalog's category tree, where each category's place is a backslash-separated Path
 * string. It also covers layer access records, a text query parser that builds NHibernate
 * criteria, and one-time startup initializations. Category operations find a subtree by matching
 * every category of the site against a category's path, rewrite the path prefix of each member,
 * and persist the whole batch through _CatalogDB. Sibling order is a double placed between
 * neighbouring values. Queries are split recursively on and/or until single comparisons remain,
 * which BuildCriterion and GetCriterion turn into restrictions. Each Init method checks a global
 * boolean setting, does its work, then stores the setting as true so later starts skip it.
 */
using Catalog.Importer;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Npgsql;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace Catalog.Model
{
    using SFS800 = LanriDor.SFSDataAdapters;
    using LanriDor;
    using IxvaTo.Common;

    public partial class CatalogAPI
    {
        /// <summary>
        /// Moves a category and its descendants under parentId, or to the top level when parentId
        /// is null, and gives it an order value between the optional neighbours beforeOrderId and
        /// afterOrderId. Failures come back as a message with IsSuccess false rather than as
        /// exceptions.
        /// </summary>
        public (string Message, bool IsSuccess) MoveCategory(CatalogSite site, long categoryId, long? parentId, long? beforeOrderId, long? afterOrderId)
        {
            //Fail if the Category assigned as a parent is a descendant of the Category to move
            if (parentId.HasValue)
            {
                // GetAllCategoryTree includes the category itself, so this also refuses parentId
                // equal to categoryId. If either id does not resolve, the check returns false and
                // the move goes ahead.
                if (IsCategoryDescendantOfAnother(parentId.Value, categoryId))
                    return (string.Format(Localization.L._("Categories_MoveCategoryToDescendantNotAllowed"), categoryId, parentId.Value), false);
            }

            try
            {
                CatalogAPI catalogAPI = this;
                // If GetCategory yields null here, the member access below throws and the catch
                // turns it into a failed result.
                Category category = catalogAPI.GetCategory(categoryId);
                Category category2 = parentId.HasValue ? catalogAPI.GetCategory(parentId.Value) : null;
                // oldPath is the current parent's path, null for a top-level category;
                // newParentPath is null when moving to the top level.
                string oldPath = category.ParentPath;
                string newParentPath = category2?.Path;
                List<Category> source = new List<Category>();

                category.OrderValue = CalcCategoryOrderValue(site, beforeOrderId, afterOrderId, parentId);
                // Paths change only when the parent changes; a reorder under the same parent saves
                // just the moved category with its new order value.
                if (oldPath != newParentPath)
                {
                    foreach (Category item in GetAllCategoryTree(category))
                    {
                        // Top level to a parent: prefix every path. With moved path "A" and new
                        // parent "P\Q", "A" becomes "P\Q\A" and "A\X" becomes "P\Q\A\X".
                        if (oldPath is null)
                        {
                            item.Path = newParentPath + "\\" + item.Path;
                        }
                        else if (newParentPath is null)
                        {
                            // To the top level: drop the old parent prefix and the backslash after
                            // it, so with oldPath "P" the path "P\A\X" becomes "A\X".
                            item.Path = Regex.Replace(item.Path, "^" + Regex.Escape(oldPath) + "(\\\\|$)", "");
                        }
                        else
                        {
                            // Parent to parent: the lookahead keeps the following backslash, so
                            // with oldPath "P" and new parent "R\S" the path "P\A\X" becomes
                            // "R\S\A\X".
                            item.Path = Regex.Replace(item.Path, "^" + Regex.Escape(oldPath) + "(?=\\\\|$)", newParentPath);
                        }

                        source.Add(item);
                    }
                }
                else
                {
                    source.Add(category);
                }

                // All changed categories are written in a single call.
                _CatalogDB.UpdateItems(source);
            }
            catch (Exception ex)
            {
                return ("Error: " + ex.Message + " ", false);
            }

            return (SGResultType.Success.ToString(), true);
        }

        /// <summary>
        /// Renames a category by rebuilding its own path from the new name and its parent path,
        /// then swapping the old path prefix in every descendant. With old "P\A" and new "P\B",
        /// "P\A\X" becomes "P\B\X". The category is reloaded after the save and returned.
        /// </summary>
        public Category RenameCategory(long id, string newName, CatalogSite site = null)
        {
            Category category = GetCategory(id);
            string oldPath = category.Path;
            string newPath = BuildCategoryPath(newName, category.ParentPath);

            List<Category> tree = GetAllCategoryTree(category);
            foreach (var item in tree)
            {
                if (item.Id == id)
                    item.Path = newPath;
                else
                    item.Path = Regex.Replace(item.Path, "^" + Regex.Escape(oldPath), newPath);
            }
            _CatalogDB.UpdateItems(tree);
            return GetCategory(id);
        }

        /// <summary>
        /// Places the new order value half a step from a neighbour or halfway between two. With
        /// before 3 and after 5 the result is 4; with only after 5 it is 4.5; with only before 3 it
        /// is 3.5; with neither it is the highest sibling value plus 0.5, or 1 when there are no
        /// siblings.
        /// </summary>
        private double CalcCategoryOrderValue(CatalogSite site, long? beforeOrderId, long? afterOrderId, long? parentId)
        {
            Category category = beforeOrderId.HasValue ? GetCategory(beforeOrderId.Value) : null;
            Category category2 = afterOrderId.HasValue ? GetCategory(afterOrderId.Value) : null;
            if (category == null && category2 == null)
            {
                // With no neighbours given, the highest-valued child of the target parent acts as
                // "before", putting the category past it. The category being moved can itself be
                // that child.
                category = GetCategoryChildren(site, parentId)?.OrderByDescending((Category x) => x.OrderValue).FirstOrDefault();
            }
            if (category == null && category2 == null)
                return 1;
            if (category != null && category2 != null)
                return (Math.Max(category.OrderValue, category2.OrderValue) + Math.Min(category.OrderValue, category2.OrderValue)) / 2.0;
            if (category == null)
                return (2.0 * category2.OrderValue - 1) / 2.0;
            return (2.0 * category.OrderValue + 1) / 2.0;
        }

        /// <summary>
        /// Returns direct children only: top-level categories have no backslash in their path, and
        /// children of a category match its path followed by exactly one more segment. Returns null
        /// when the parent id does not resolve.
        /// </summary>
        private List<Category> GetCategoryChildren(CatalogSite site, long? id)
        {
            if (!id.HasValue)
                return GetCategories(site).Where(x => !x.Path.Contains("\\")).ToList();

            var category = GetCategory(id.Value);
            if (category == null)
                return null;

            return GetCategories(site).Where(x => Regex.IsMatch(x.Path, "^" + Regex.Escape(category.Path) + @"\\[^\\]+$")).ToList();
        }

        /// <summary>
        /// Looks in the category's site for the category whose Path equals this one's ParentPath;
        /// returns null for null input or when none matches.
        /// </summary>
        public Category GetParentCategory(Category category)
        {
            if (category == null)
                return null;

            return GetCategories(category.Site).Where(x => x.Path == category.ParentPath).FirstOrDefault();
        }

        /// <summary>
        /// Deletes a category and its whole subtree. Before removal, every layer (live and deleted)
        /// and every data source linked to a subtree member is detached from its category and
        /// saved. The order is data sources, then layers, then the categories, so nothing still
        /// points at a removed category.
        /// </summary>
        public (string Message, bool IsSuccess) RemoveCategory(long id)
        {
            Category category = GetCategory(id);
            if (category == null)
                return (string.Format(Localization.L._("Categories_CategoryNotExist"), id), false);

            try
            {
                List<Category> tree = GetAllCategoryTree(category);
                var layers = new List<SpatialItem>();
                var dsList = new List<CatalogDataSource>();
                foreach (var item in tree)
                {
                    // The layer list accumulates across iterations, so the ForEach below re-clears
                    // earlier entries as well; clearing twice has no further effect.
                    layers.AddRange(GetLayers(category.Site, null, null, null, 0, 0, null, null, null, false, item.Id,
                    null, null, "", false));

                    // Also remove deleted layers
                    layers.AddRange(GetDeletedLayers(category.Site, 0, item.Id));

                    //Nullify the CategoryItem field of layer
                    layers.ForEach(x => { x.CategoryItem = null; });

                    dsList.AddRange(GetDataSources(category.Site, category: item));

                    //Nullify the DefaultCategory field of DataSource
                    dsList.ForEach(x => { x.DefaultCategory = null; });
                }
                // Detached references are persisted before RemoveItems deletes the categories.
                UpdateDataSource(dsList);
                UpdateLayers(layers, false);

                _CatalogDB.RemoveItems(tree);
            }
            catch (Exception ex)
            {
                return ("Error: " + ex.Message + " ", false);
            }

            return ("Successfully deleted", true);
        }

        /// <summary>
        /// Deletes one setting looked up by site and key. On failure the message carries the whole
        /// exception text from ex.ToString(), not just its Message. On success the message is
        /// empty.
        /// </summary>
        public (string Message, bool IsSuccess) RemoveSettings(CatalogSite catalogSite, string key)
        {
            Settings setting = GetSettings(catalogSite, key);
            if (setting == null)
                return ("Could not get the settings from db", false);

            try
            {

                _CatalogDB.RemoveItems(new List<Settings> { setting });
            }
            catch (Exception ex)
            {
                return ($"Error: {ex} ", false);
            }

            return (string.Empty, true);
        }

        /// <summary>
        /// Assigns the given layers to a category; a targetCatalogId of zero or below clears their
        /// category instead. A positive id that does not resolve throws. Layers whose owner belongs
        /// to a site other than siteRestriction are left untouched.
        /// </summary>
        public void MoveLayersToCategory(List<long> layerIds, long targetCatalogId, CatalogSite siteRestriction)
        {
            Category targetCatalogItem = null;

            if (targetCatalogId > 0)
            {
                targetCatalogItem = GetCategory(targetCatalogId);
                if (targetCatalogItem == null)
                    throw new Exception(string.Format(Localization.L._("Categories_CategoryNotExist"), targetCatalogId));
            }

            List<SpatialItem> layers = Instance.GetLayers(layerIds).Where(x => x.ItemUser.Site.Id == siteRestriction.Id).ToList();
            foreach (var layer in layers)
            {
                layer.CategoryItem = targetCatalogItem;
            }

            UpdateLayers(layers, false);
        }

        private List<Category> GetAllCategoryTree(Category category)
        {
            // Matches the category itself (the empty ".{0}" branch) and every path below it (a
            // backslash then more text). With path "P\A" it matches "P\A" and "P\A\X" but not
            // "P\AB".
            return GetCategories(category.Site).Where(x => Regex.IsMatch(x.Path, "^" + Regex.Escape(category.Path) + "(.{0}|\\\\.+)$")).ToList();
        }

        /// <summary>
        /// True when categoryId lies inside the subtree of anotherCategoryId, including when both
        /// ids are the same category; false when either id does not resolve.
        /// </summary>
        public bool IsCategoryDescendantOfAnother(long categoryId, long anotherCategoryId)
        {
            Category category = GetCategory(categoryId);
            if (category == null)
                return false;

            Category anotherCategory = GetCategory(anotherCategoryId);
            if (anotherCategory == null)
                return false;

            List<Category> anotherTree = GetAllCategoryTree(anotherCategory);
            return anotherTree.Exists(x => x.Id == category.Id);
        }

        /// <summary>
        /// Checks direct parenthood only. A null parentId asks whether the category is at the top
        /// level, meaning its ParentPath is null; an unknown category or parent gives false.
        /// </summary>
        public bool IsCategoryChildOf(long categoryId, long? parentId)
        {
            Category category = GetCategory(categoryId);
            if (category == null)
                return false;

            if (!parentId.HasValue)
                return category.ParentPath == null;

            Category parent = GetCategory(parentId.Value);
            if (parent == null)
                return false;

            return category.ParentPath == parent.Path;
        }

        /// <summary>
        /// Reads access records through a stateless session, so the returned objects are not
        /// tracked by an NHibernate session. With no layer ids and no site, group or user id it
        /// returns an empty list without querying.
        /// </summary>
        public async Task<List<LayerAccess>> GetLayerAccessesAsync(List<long> layerIds, long? siteId = null, long? groupId = null, long? userId = null,
            bool includeSites = true)
        {
            var layerAccessList = new List<LayerAccess>();
            if ((layerIds == null || layerIds.Count == 0) && !siteId.HasValue && !groupId.HasValue && !userId.HasValue)
                return layerAccessList;

            using (var statelessSession = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Left outer joins keep records whose Site, Group or User is empty, which matters
                // when no filter is applied to that association.
                var criteria = DetachedCriteria.For<LayerAccess>()
                    .CreateAlias("Layer", "lyr", JoinType.LeftOuterJoin)
                    .CreateAlias("Site", "s", JoinType.LeftOuterJoin)
                    .CreateAlias("Group", "g", JoinType.LeftOuterJoin)
                    .CreateAlias("User", "u", JoinType.LeftOuterJoin);

                if (layerIds != null && layerIds.Count > 0)
                {
                    criteria = criteria.Add(Restrictions.In("lyr.Id", layerIds));
                }

                // Only one of the owner filters is applied, in the order site, group, user; a
                // group or user id is ignored when a site id is given.
                if (siteId.HasValue)
                {
                    criteria = criteria.Add(Restrictions.Eq("s.Id", siteId.Value));
                }
                else if (groupId.HasValue)
                {
                    criteria = criteria.Add(Restrictions.Eq("g.Id", groupId.Value));
                }
                else if (userId.HasValue)
                {
                    criteria = criteria.Add(Restrictions.Eq("u.Id", userId.Value));
                }
                layerAccessList = (await criteria.GetExecutableCriteria(statelessSession).ListAsync<LayerAccess>()).ToList();
            }

            // Clearing Site changes only the returned objects in memory.
            if (!includeSites)
            {
                foreach (var layerAccess in layerAccessList)
                {
                    layerAccess.Site = null;
                }
            }

            return layerAccessList;
        }

        public async Task AddLayersAccessesAsync(List<LayerAccess> layerAccessToAdd)
        {
            // An empty list returns before touching the database.
            if (layerAccessToAdd.Count == 0)
                return;

            await _CatalogDB.AddItemsAsync(layerAccessToAdd);
        }

        public async Task RemoveLayersAccessesAsync(List<LayerAccess> layerAccessToRemove)
        {
            if (layerAccessToRemove.Count == 0)
                return;

            await _CatalogDB.RemoveItemsAsync(layerAccessToRemove);
        }

        public string GenerateAccessToken()
        {
            // Produces 32 lowercase hexadecimal characters: a new GUID with its hyphens removed.
            return Guid.NewGuid().ToString().ToLower().Replace("-", "");
        }

        public ICriterion ConvertQueryToCriterion(string query, Dictionary<string, FieldDetails> fieldsTranslate = null)
        {
            // Each "and"/"or" surrounded by whitespace and outside quotes is tried as a split
            // point, every "or" before any "and", from left to right. The first split that leaves
            // balanced brackets on both sides is used.
            var opers = Regex.Matches(query, @"\s+(?<oper>and|or)\s+(?=(?:[^'""]*['""][^'""]*['""])*[^'""]*$)", RegexOptions.IgnoreCase);
            // Without any operator the text must be a single comparison; BuildCriterion throws if
            // it cannot be parsed.
            if (opers.Count == 0)
                return BuildCriterion(query, fieldsTranslate);

            // OrderBy is stable, so ors stay in left-to-right order and "a=1 or b=2 or c=3"
            // becomes Or(a=1, Or(b=2, c=3)).
            foreach (Match m in opers.Cast<Match>().OrderBy(x => x.Groups["oper"].Value.ToLower() == "or" ? 0 : 1))
            {
                var left = query.Substring(0, m.Index);
                var right = query.Substring(m.Index + m.Length);

                //Do not join parts inside brackets
                var left_well = IsWellBrackets(left);
                var right_well = IsWellBrackets(right);

                // A split that cuts through a bracket group is skipped. In "(a=1 or b=2) and c=3"
                // the or leaves "(a=1" on the left, so the and is used instead, giving "(a=1 or
                // b=2)" and "c=3".
                if (left_well && right_well)
                {
                    var left_no_brackets = "";
                    var right_no_brackets = "";
                    // Trim removes every leading and trailing bracket and space, so "((a=1))"
                    // becomes "a=1". The stripped text is used only if IsWellBrackets accepts it;
                    // otherwise that side recurses with its brackets.
                    if (left.Trim().StartsWith("(") || left.Trim().EndsWith(")"))
                        left_no_brackets = left.Trim('(', ')', ' ');
                    if (right.Trim().StartsWith("(") || right.Trim().EndsWith(")"))
                        right_no_brackets = right.Trim('(', ')', ' ');

                    if (left_no_brackets != "" && IsWellBrackets(left_no_brackets))
                        left = left_no_brackets;

                    if (right_no_brackets != "" && IsWellBrackets(right_no_brackets))
                        right = right_no_brackets;

                    ICriterion left_criterion = ConvertQueryToCriterion(left, fieldsTranslate);
                    ICriterion right_criterion = ConvertQueryToCriterion(right, fieldsTranslate);

                    // A null from either side makes the whole query null.
                    if (left_criterion == null || right_criterion == null)
                        return null;

                    if (m.Groups["oper"].Value.ToLower() == "and")
                        return Restrictions.And(left_criterion, right_criterion);

                    if (m.Groups["oper"].Value.ToLower() == "or")
                        return Restrictions.Or(left_criterion, right_criterion);
                }
            }

            // Reached when no split had balanced sides, as for a query wholly wrapped in brackets;
            // the outer pair is removed and parsing starts again. Anything else yields null.
            query = query.Trim();
            if (query.Length > 2 && query.StartsWith("(") && query.EndsWith(")"))
            {
                query = query.Substring(1, query.Length - 2).Trim();
                return ConvertQueryToCriterion(query, fieldsTranslate);
            }

            return null;
        }

        private ICriterion BuildCriterion(string query, Dictionary<string, FieldDetails> fieldsTranslate = null)
        {
            // The field is the shortest non-space run, the operator any run of = < > * !, and the
            // value a quoted string (up to the last matching quote) or one non-space token. The
            // match is not anchored, so the first matching span is used. Operator runs
            // GetCriterion does not know, such as "=>", are rejected there.
            var m = Regex.Match(query, @"([\S]+?)[\s]*([=<>*!]+)[\s]*(['].*[']|[""].*[""]|[\S]+)");
            if (!m.Success)
                throw new Exception("cannot parse expression: " + m?.ToString());

            var fldOrg = m.Groups[1].Value.Replace(" ", "");
            var oper = m.Groups[2].Value;
            var fld = fldOrg;
            // The field name is translated using its lowercased form, and the value parser is
            // looked up the same way.
            if (fieldsTranslate != null && fieldsTranslate.ContainsKey(fldOrg.ToLower()))
                fld = fieldsTranslate[fldOrg.ToLower()].Value;
            // Every quote character is removed, including ones inside the value, so "Name = 'River
            // A'" gives field "Name", operator "=" and value "River A".
            object val = m.Groups[3].Value.Replace("'", "").Replace("\"", "");
            if (fieldsTranslate != null && fieldsTranslate.ContainsKey(fldOrg.ToLower()) && fieldsTranslate[fldOrg.ToLower()].ValueParserFunction != null)
                val = fieldsTranslate[fldOrg.ToLower()].ValueParserFunction(val);
            return GetCriterion(fld, oper, val);
        }

        /// <summary>
        /// Maps one comparison onto an NHibernate restriction. A value whose text parses as a long
        /// is compared as a number without case folding, so "Id=42" gives Eq("Id", 42); other
        /// values compare case-insensitively. The field "layeraliases.alias" is checked against
        /// both a1.Alias and a2.Alias.
        /// </summary>
        static ICriterion GetCriterion(string fld, string oper, object val)
        {
            //Handling specific cases
            if (fld.ToLower() == "layertags")
                return Restrictions.InsensitiveLike(fld, val);

            const string tfld = "layeraliases.alias";
            const string tfld1 = "a1.Alias";
            const string tfld2 = "a2.Alias";
            bool is_number = long.TryParse(val?.ToString(), out long v);

            switch (oper)
            {
                case "=":
                    if (fld.ToLower() == tfld)
                        return Restrictions.Or(Restrictions.Eq(tfld1, val).IgnoreCase(), Restrictions.Eq(tfld2, val).IgnoreCase());

                    if (!is_number)
                        return Restrictions.Eq(fld, val).IgnoreCase();

                    return Restrictions.Eq(fld, v);
                case "<>":
                case "!=":
                    // Not-equal over the two alias columns requires both to differ, while the
                    // other operators accept a match on either.
                    if (fld.ToLower() == tfld)
                        return Restrictions.And(
                            Restrictions.Not(Restrictions.Eq(tfld1, val).IgnoreCase()),
                            Restrictions.Not(Restrictions.Eq(tfld2, val).IgnoreCase()));

                    if (!is_number)
                        return Restrictions.Not(Restrictions.Eq(fld, val).IgnoreCase());

                    return Restrictions.Not(Restrictions.Eq(fld, v));
                case ">":
                    if (fld.ToLower() == tfld)
                        return Restrictions.Or(Restrictions.Gt(tfld1, val).IgnoreCase(), Restrictions.Gt(tfld2, val).IgnoreCase());

                    if (!is_number)
                        return Restrictions.Gt(fld, val).IgnoreCase();

                    return Restrictions.Gt(fld, v);
                case "<":
                    if (fld.ToLower() == tfld)
                        return Restrictions.Or(Restrictions.Lt(tfld1, val).IgnoreCase(), Restrictions.Lt(tfld2, val).IgnoreCase());

                    if (!is_number)
                        return Restrictions.Lt(fld, val).IgnoreCase();

                    return Restrictions.Lt(fld, v);
                case ">=":
                    if (fld.ToLower() == tfld)
                        return Restrictions.Or(Restrictions.Ge(tfld1, val).IgnoreCase(), Restrictions.Ge(tfld2, val).IgnoreCase());

                    if (!is_number)
                        return Restrictions.Ge(fld, val).IgnoreCase();

                    return Restrictions.Ge(fld, v);
                case "<=":
                    if (fld.ToLower() == tfld)
                        return Restrictions.Or(Restrictions.Le(tfld1, val).IgnoreCase(), Restrictions.Le(tfld2, val).IgnoreCase());

                    if (!is_number)
                        return Restrictions.Le(fld, val).IgnoreCase();

                    return Restrictions.Le(fld, v);
                // "*" passes the value to a case-insensitive like as the pattern, without adding
                // wildcards, except for the id field below.
                case "*":
                    if (fld.ToLower() == tfld)
                        return Restrictions.Or(Restrictions.InsensitiveLike(tfld1, val), Restrictions.InsensitiveLike(tfld2, val));

                    // The id column is cast to text and matched with % on both sides, so "id*12"
                    // finds ids such as 112 or 1203; this_ is the root table alias NHibernate uses
                    // in criteria SQL.
                    if (fld.ToLower() == "id")
                        return Expression.Sql("CAST(this_." + fld + " AS TEXT) LIKE ?", "%" + val?.ToString() + "%", NHibernateUtil.String);

                    return Restrictions.InsensitiveLike(fld, val);
                default:
                    throw new Exception("Not supported operation: " + oper);
            }
        }

        /// <summary>
        /// Looks the type up in _PublishLevelTypes; a type missing from that dictionary throws
        /// KeyNotFoundException.
        /// </summary>
        private static string GetPublishLevelTranslate(PublishLevelType type)
        {
            return _PublishLevelTypes[type];
        }

        /// <summary>
        /// Runs once per database, guarded by the global setting "UserPasswordsInitialized". Only
        /// users whose InitUserPassword returns true are saved. The flag is written after the
        /// users, so a failure before that leaves it unset and the next start tries again.
        /// </summary>
        public void InitUserPasswords(string baseFolder = null)
        {
            Logger.Debug("Init: InitUserPasswords(...)");

            try
            {
                // Init settings
                string dsPasswordInitializedSettingKey = "UserPasswordsInitialized";
                Settings initSettings = GetGlobalSetting(dsPasswordInitializedSettingKey);
                // Check if passwords are initialized
                if (initSettings != null && (bool)initSettings.Value)
                    return;

                // Init user passwords
                List<CatalogUser> listUser = new List<CatalogUser>();
                var userList = GetUsers();
                foreach (var usr in userList)
                {
                    // Try to init the current user password
                    if (usr.InitUserPassword())
                    {
                        listUser.Add(usr);
                    }
                }
                // Update
                UpdateUsers(listUser);

                // Update settings
                if (initSettings == null)
                {
                    // A missing flag is created as a global setting with no site; an existing one
                    // is updated in place.
                    initSettings = new Settings
                    {
                        Site = null,
                        IsGlobalSetting = true,
                        Key = dsPasswordInitializedSettingKey,
                        Value = (bool)true
                    };
                    AddSettings(new List<Settings>() { initSettings });
                }
                else
                {
                    initSettings.Value = (bool)true;
                    UpdateSettings(new List<Settings>() { initSettings });
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Failed to initialize user passwords.");
                Logger.Error(errMsg, ex);
                // Errors are logged and rethrown wrapped, which stops the caller's initialization
                // sequence.
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Same run-once pattern as user passwords, guarded by "DataSourcePasswordsInitialized",
        /// saving only data sources whose InitDataSourcePassword returns true.
        /// </summary>
        public void InitDataSourcePasswords(string baseFolder = null)
        {
            Logger.Debug("Init: InitDataSourcePasswords(...)");

            try
            {
                // Init settings
                string dsPasswordInitializedSettingKey = "DataSourcePasswordsInitialized";
                Settings initSettings = GetGlobalSetting(dsPasswordInitializedSettingKey);
                // Check if datasource passwords are initialized
                if (initSettings != null && (bool)initSettings.Value)
                    return;

                // Init data source passwords
                List<CatalogDataSource> listDataSource = new List<CatalogDataSource>();
                var dsList = GetDataSources();
                foreach (var ds in dsList)
                {
                    // Try to init the current data source password
                    if (ds.InitDataSourcePassword())
                    {
                        listDataSource.Add(ds);
                    }
                }
                // Update
                UpdateDataSource(listDataSource);

                // Update settings
                if (initSettings == null)
                {
                    initSettings = new Settings
                    {
                        Site = null,
                        IsGlobalSetting = true,
                        Key = dsPasswordInitializedSettingKey,
                        Value = (bool)true
                    };
                    AddSettings(new List<Settings>() { initSettings });
                }
                else
                {
                    initSettings.Value = (bool)true;
                    UpdateSettings(new List<Settings>() { initSettings });
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Failed to initialize data source passwords.");
                Logger.Error(errMsg, ex);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Runs InitSRLatLonField and then InitSupportedSRSField once, guarded by
        /// "DBImprovementsInitialized", announcing the step on the console and in the log.
        /// </summary>
        public void InitDBImprovements(string baseFolder = null)
        {
            Logger.Debug("Init: InitDBImprovements(...)");

            try
            {
                // Init settings
                string initializedSettingKey = "DBImprovementsInitialized";
                Settings initSettings = GetGlobalSetting(initializedSettingKey);
                // Check if DB improvements are initialized
                if (initSettings != null && (bool)initSettings.Value)
                    return;

                Console.WriteLine(Localization.L._("CatalogAPI_PreparingDBForNewVersion"));
                Logger.Info(Localization.L._("CatalogAPI_PreparingDBForNewVersion"));

                // Init SRLatLon field
                InitSRLatLonField();

                // Init SupportedSRS field
                InitSupportedSRSField();

                // Update settings
                if (initSettings == null)
                {
                    initSettings = new Settings
                    {
                        Site = null,
                        IsGlobalSetting = true,
                        Key = initializedSettingKey,
                        Value = (bool)true
                    };
                    AddSettings(new List<Settings>() { initSettings });
                }
                else
                {
                    initSettings.Value = (bool)true;
                    UpdateSettings(new List<Settings>() { initSettings });
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Failed to initialize DB improvements.");
                Logger.Error(errMsg, ex);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Once, guarded by "SLMCGetInfoInitialized", fills SLMCGetInfo for Open3DML layers that
        /// have none by opening each layer's file through OpenThreeDMLSourceAdapter. A layer that
        /// fails is logged and skipped. The flag is still set afterwards, so failed layers are not
        /// retried on later starts.
        /// </summary>
        public void InitSLMCGetInfo(string baseFolder = null)
        {
            Logger.Debug("Init: InitSLMCGetInfo(...)");

            try
            {
                // Init settings
                string initializedSettingKey = "SLMCGetInfoInitialized";
                Settings initSettings = GetGlobalSetting(initializedSettingKey);
                // Check if SLMC info is initialized
                if (initSettings != null && (bool)initSettings.Value)
                    return;

                Console.WriteLine(Localization.L._("CatalogAPI_InitSLMCGetInfo"));
                Logger.Info(Localization.L._("CatalogAPI_InitSLMCGetInfo"));

                List<SpatialItem> layers = new List<SpatialItem>();
                using (var ss = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    // Layers loaded through a stateless session are not tracked, so changes made
                    // below reach the database only through the explicit UpdateItems call.
                    layers = DetachedCriteria.For<SpatialItem>().Add(Restrictions.Eq("Type", SpatialItemType.Open3DML)).GetExecutableCriteria(ss).List<SpatialItem>().ToList();
                }

                var layersToUpdate = new List<SpatialItem>();
                foreach (var layer in layers)
                {
                    try
                    {
                        if (layer.SLMCGetInfo != null && layer.SLMCGetInfo.Count > 0)
                            continue;
                        // Each layer that gets info is also marked as a Mesh layer, and that
                        // change is saved with it.
                        layer.DataAdapterLayerType = SFS800.LayerType.Mesh;
                        using (OpenThreeDMLSourceAdapter adapter = new OpenThreeDMLSourceAdapter())
                        {
                            adapter.Open(layer.GetFullPath(), false);
                            layer.SLMCGetInfo = adapter.GetInfo();
                        }
                        layersToUpdate.Add(layer);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(string.Format(Localization.L._("CatalogAPI_FailedToUpdateSLMCInfoToLayer"), layer.CatalogIDDescription), ex);
                    }
                }

                // The database is written only when at least one layer got new info.
                if (layersToUpdate.Count > 0)
                    _CatalogDB.UpdateItems(layersToUpdate);

                // Update settings
                if (initSettings == null)
                {
                    initSettings = new Settings
                    {
                        Site = null,
                        IsGlobalSetting = true,
                        Key = initializedSettingKey,
                        Value = (bool)true
                    };
                    AddSettings(new List<Settings>() { initSettings });
                }
                else
                {
                    initSettings.Value = (bool)true;
                    UpdateSettings(new List<Settings>() { initSettings });
                }
            }
            catch (Exception ex)
            {
                string errMsg = Localization.L._("CatalogAPI_FailedToUpdateSLMCInfo");
                Logger.Error(errMsg, ex);
                throw new Exception(errMsg, ex);
            }
        }
    }
}
