/*
 * Builds NHibernate criteria for catalog searches over spatial items, users, groups, data sources
 * and sites, starting from client filter text, expression trees and sort requests. String helpers
 * tidy the raw text, and regex helpers split it into field, operator and value groups. Tree
 * helpers then remove polygon leaves, map client field names to alias-qualified properties, and
 * expand leaves that need several conditions; the last step tests the mapped '_Alias.Property'
 * names. Those alias prefixes must match the aliases CreateBaseCriteriaForEntity joins. Every
 * member is static and keeps no state, and ExecuteCriteriaAsync runs two counts and then the paged
 * fetch.
 */
using Catalog.API.Utilities;
using Catalog.Model;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Type;
using IxvaTo.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Catalog.API
{
    public static class CriteriaHelper
    {
        /// <summary>
        /// Expands each display type name in the local table into the stored type values it stands
        /// for, in both equality and inequality clauses. Matching ignores case and accepts single
        /// or double quotes and any spacing around the operator. Equality becomes an OR group and
        /// inequality an AND group, so a negated clause still excludes every stored value. Example
        /// with a key 'A B' mapped to ['AB', 'AC']: type = "A B" becomes (type = 'AB' OR type =
        /// 'AC'), and type!='A B' becomes (type != 'AB' AND type != 'AC'). Text that matches no key
        /// passes through unchanged.
        /// </summary>
        public static string NormalizeSearchString(string searchString)
        {
            // The table is rebuilt on every call. Each key is the text a client writes, and its
            // list holds the values the clause is widened to. A list with a single value is still
            // wrapped in parentheses.
            var translationDictionary = new Dictionary<string, List<string>>
            {
                { "TerraExplorer Project", new List<string> { "TerraExplorerProject" } }
            };

            foreach (var entry in translationDictionary)
            {
                string esriTypeValue = entry.Key;
                List<string> matchingValues = entry.Value;

                // Regex.Escape makes spaces, dots and other special characters in the key match
                // literally. The '=' must follow 'type' after optional whitespace only, so 'type
                // != ...' never matches this pattern and is left for the inequality pass below.
                string typeEqualPattern = @"type\s*=\s*['""]" + Regex.Escape(esriTypeValue) + @"['""]";
                searchString = Regex.Replace(searchString, typeEqualPattern, match =>
                {
                    // The rebuilt terms always use single quotes, whatever quote the client used
                    // around the original value.
                    var matchingConditions = string.Join(" OR ", matchingValues.Select(v => $"type = '{v}'"));
                    return $"({matchingConditions})";
                }, RegexOptions.IgnoreCase);

                string typeNotEqualPattern = @"type\s*!=\s*['""]" + Regex.Escape(esriTypeValue) + @"['""]";
                searchString = Regex.Replace(searchString, typeNotEqualPattern, match =>
                {
                    // A row is excluded only if it differs from every listed value. This AND of !=
                    // terms is the exact negation of the OR group built by the equality pass.
                    var matchingConditions = string.Join(" AND ", matchingValues.Select(v => $"type != '{v}'"));
                    return $"({matchingConditions})";
                }, RegexOptions.IgnoreCase);
            }

            return searchString;
        }
        // --- Method to check if a node or its children contain the 'polygon' field ---
        private static bool ContainsPolygonField(ExpressionDescriptor node)
        {
            // Depth-first search that returns true as soon as any node, internal or leaf, has the
            // field name 'polygon' in any letter case. A null subtree counts as holding none. It
            // guards the extraction below, so subtrees without polygons are handed back as the
            // same objects, untouched.
            if (node == null)
                return false;

            // If this node is a 'polygon' expression, return true
            if (!string.IsNullOrEmpty(node.FieldName) && node.FieldName.Equals("polygon", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Recursively check the left and right expressions
            return ContainsPolygonField(node.LeftExpression) || ContainsPolygonField(node.RightExpression);
        }

        /// <summary>
        /// Returns the tree without its 'polygon' leaves and appends each removed leaf's value, as
        /// text, to one of the two lists. A leaf goes to orPolygons when its direct parent joins
        /// with OR. Otherwise it goes to andPolygons, which includes a polygon leaf at the root
        /// because the root has no parent operator. The lists are appended to, not cleared, so
        /// callers must pass non-null lists, and reused lists keep values from earlier calls. The
        /// result is null when only polygons were present.
        /// </summary>
        public static ExpressionDescriptor ExtractPolygonAndReturnCleanDescriptor(
            ExpressionDescriptor node,
            List<string> andPolygons,
            List<string> orPolygons,
            string parentLogicalOperator = null)
        {
            // A null subtree stays null, so the caller treats a missing child the same way as a
            // removed one.
            if (node == null)
                return null;

            // If the current node and its children do NOT contain 'polygon', return the original node as-is.
            if (!ContainsPolygonField(node))
            {
                // Returning the same object keeps polygon-free subtrees shared between input and
                // output. Later in-place edits of the result, such as those made by
                // ReplaceFieldNames, therefore also change the input tree.
                return node;
            }

            // A polygon leaf whose value is null is dropped without being recorded in either list.
            if (!string.IsNullOrEmpty(node.FieldName) && node.FieldName.Equals("polygon", StringComparison.OrdinalIgnoreCase))
            {
                if (node.FieldValue != null)
                {
                    // Only the immediate parent's operator counts. In (a AND (b OR polygon = P))
                    // the value P goes to orPolygons even though the outer join is AND.
                    if (!string.IsNullOrEmpty(parentLogicalOperator) && parentLogicalOperator.Equals("OR", StringComparison.OrdinalIgnoreCase))
                    {
                        orPolygons.Add(node.FieldValue.ToString());
                    }
                    else
                    {
                        andPolygons.Add(node.FieldValue.ToString());
                    }
                }
                return null;
            }

            if (node.LeftExpression == null && node.RightExpression == null)
                return node;

            // Each child receives this node's operator, which decides the list that any polygon
            // leaf directly under it lands in.
            var newLeft = ExtractPolygonAndReturnCleanDescriptor(node.LeftExpression, andPolygons, orPolygons, node.LogicalOperator);
            var newRight = ExtractPolygonAndReturnCleanDescriptor(node.RightExpression, andPolygons, orPolygons, node.LogicalOperator);

            // Collapse step: if one side held only polygons, this node is replaced by the other
            // side alone, because an AND or OR with one operand reduces to that operand. Example:
            // (name = 'a' AND polygon = P) leaves just the name leaf and adds P to andPolygons. If
            // both sides vanish, null propagates upward and the parent collapses in turn.
            if (newLeft == null && newRight == null)
                return null;
            if (newLeft == null)
                return newRight;
            if (newRight == null)
                return newLeft;

            // The rebuilt node copies only the comparison operator, the logical operator and the
            // new children. FieldName and FieldValue of the old internal node are not carried
            // over, and the input node itself is not modified.
            return new ExpressionDescriptor
            {
                ComparisonOperator = node.ComparisonOperator,
                LeftExpression = newLeft,
                RightExpression = newRight,
                LogicalOperator = node.LogicalOperator
            };
        }
        /// <summary>
        /// Turns a polygon filter value such as '10 20, 30 40, 50 60,contain' into a raw SQL
        /// criterion on the root entity's geom column. The suffix picks the spatial test:
        /// ',contain' gives ST_Contains with the polygon as the container, and ',intersect' or no
        /// suffix gives ST_Intersects. The result is null for blank input or for fewer than three
        /// coordinate points, so callers must be ready to add no spatial condition.
        /// </summary>
        public static ICriterion BuildPolygonCriterion(string polygonExpression)
        {
            if (string.IsNullOrWhiteSpace(polygonExpression))
                return null;

            // Step 1: Normalize and strip out "contain"/"intersect"
            string polyPart = polygonExpression.Trim();
            string mode = "intersect"; // default

            // The ',intersect' suffix is searched for first, and ',contain' only when it is
            // absent. Matching ignores case. Substring drops the last occurrence and everything
            // after it, so only the text before the suffix is parsed for coordinates.
            int polyTypeIndex = polyPart.LastIndexOf(",intersect", StringComparison.OrdinalIgnoreCase);
            if (polyTypeIndex > -1)
            {
                polyPart = polyPart.Substring(0, polyTypeIndex).Trim();
                mode = "intersect";
            }
            else
            {
                polyTypeIndex = polyPart.LastIndexOf(",contain", StringComparison.OrdinalIgnoreCase);
                if (polyTypeIndex > -1)
                {
                    polyPart = polyPart.Substring(0, polyTypeIndex).Trim();
                    mode = "contain";
                }
            }

            // Step 2: Parse coordinates safely, ignore z and m
            var matches = Regex.Matches(polyPart, @"[-\d\.]+\s+[-\d\.]+(?:\s+[-\d\.]+)?")
                               .Cast<Match>()
                               .Select(m =>
                               {
                                   // Each match is a run of numbers such as '10 20' or '10 20 5'.
                                   // Splitting on spaces with empty entries removed keeps the
                                   // first two numbers, so '1.5 -2 300' yields '1.5 -2'. A match
                                   // whose numbers are separated by a tab or newline splits into
                                   // one part and is dropped by the null check. Only digits, '-',
                                   // '.' and whitespace are admitted by the pattern.
                                   var parts = m.Value.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                   if (parts.Length < 2)
                                       return null;
                                   // Always only keep first two parts: lon/lat
                                   return parts[0] + " " + parts[1];
                               })
                               .Where(p => p != null)
                               .ToList();

            // At least three points must survive parsing. With fewer, the method returns null and
            // no spatial condition is produced.
            if (matches.Count < 3)
                return null;

            // Ensure ring closure
            if (matches.First() != matches.Last())
                matches.Add(matches.First());

            // Ring closure compares the point text, so '10 20' and '10.0 20' count as different
            // and the ring gets an extra closing point. Example result: POLYGON((10 20, 30 40, 50
            // 60, 10 20)). 4326 is passed as the SRID argument of ST_GeomFromText, and this_ is
            // the SQL alias NHibernate gives the root entity, so geom must be a column of the root
            // table.
            var wkt = $"POLYGON(({string.Join(", ", matches)}))";

            // Step 3: Generate correct ST_* SQL
            return Expression.Sql(mode == "contain"
                ? $"ST_Contains(ST_GeomFromText('{wkt}', 4326), this_.geom)"
                : $"ST_Intersects(this_.geom, ST_GeomFromText('{wkt}', 4326))");
        }

        /// <summary>
        /// Finds every field, operator and value triple in the text. Compared with
        /// ExtractSearchStringParameters, the field name may sit in single or double quotes and
        /// 'Like' is accepted as an operator in any case. Groups are numbered by opening
        /// parenthesis: 1 is the field, 2 the optional dotted suffix, 3 the operator and 4 the
        /// value.
        /// </summary>
        public static MatchCollection LayerExtractSearchStringParameters<T>(string searchString)
        {
            // '<=' and '>=' come before '<' and '>' in the alternation. A two-character operator
            // is therefore captured whole, instead of its '=' being left for the value group.
            var mySearchString = Regex.Matches(searchString, @"\(?\s*(['""]?\w+(\.\w+)?['""]?)\s*(=|!=|<=|>=|<|>|!~|Like)\s*(['""]?.+?['""]?)\s*\)?", RegexOptions.IgnoreCase);

            return mySearchString;
        }
        /// <summary>
        /// Stricter variant. The field is an unquoted word with at most one dotted part. The
        /// operators are =, !=, &lt;=, &gt;=, &lt;, &gt; and !~, with no Like. The value is a run
        /// of word characters, apostrophes and hyphens. Example: "(type = 'abc')" yields field
        /// 'type', operator '=' and value "'abc'". A value containing a space, dot or double quote
        /// is cut at that character.
        /// </summary>
        public static MatchCollection ExtractSearchStringParameters<T>(string searchString)
        {
            var mySearchString = Regex.Matches(searchString, @"\(?\s*(\w+(\.\w+)?)\s*(=|!=|<=|>=|<|>|!~)\s*([\w'-]+)\s*\)?", RegexOptions.IgnoreCase);

            return mySearchString;
        }
        /// <summary>
        /// Extracts and matches a search string based on a small group of key value operators and supported characters. 
        /// Full breakdown: 
        /// \(?: Optionally matches an opening parenthesis character (represented here as \( for literal interpretation).
        /// \s*: Matches zero or more whitespace characters, allowing for flexible spacing around the parentheses and between components.
        /// (\w+(\.\w+)?): Captures one or more word characters (letters, digits, or underscore), optionally followed by a dot and more word characters (for nested properties).
        /// \s*: Matches zero or more whitespace characters.
        /// (=|!=|&lt;=|&gt;=|&lt;|&gt;|!~|Like): Captures a relational operator. This breakdown (and code is designed) to support:
        /// Equality/Inequaty: =, !=
        /// Comparison: &lt;, &gt;, &lt;=, &gt;= 
        ///     which can be used by users to specific dates or dates range.
        /// Other:
        ///     !~, Like
        ///     which are used by users for the text or string columns
        /// \s*: Matches zero or more whitespace characters.
        /// ("[^"]+"|'[^']+'|[^\s)]+): Captures a double-quoted value, a single-quoted value, or an unquoted value up to whitespace or a closing parenthesis.
        /// \s*: Matches zero or more whitespace characters.
        /// \)?: Optionally matches a closing parenthesis character (represented here as \) for literal interpretation).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="searchString"></param>
        /// <returns>New Regex</returns>
        public static MatchCollection SmartExtractSearchStringParameters<T>(string searchString)
        {
            // The returned matches number their groups by opening parenthesis: Groups[1] is the
            // field, Groups[2] the optional dotted suffix, Groups[3] the operator and Groups[4]
            // the value, quotes included. Example: name Like "my layer" gives 'name', an empty
            // group 2, 'Like' and '"my layer"'. Because of IgnorePatternWhitespace, layout spaces
            // and '#' comments inside the pattern are ignored, so a literal space or '#' added to
            // it must be escaped.
            var mySearchString = Regex.Matches(
                searchString,  @"
                    \(?            # Match an opening parenthesis, optionally
                    \s*            # Allow any whitespace
                    (              # Start of capturing group 1: matches field name, possibly with dots (for nested properties)
                        \w+        # Match one or more word characters (a-z, A-Z, 0-9, _)
                        (\.\w+)?   # Optionally match a dot followed by another set of word characters (nested property)
                    )              # End of capturing group 1
                    \s*            # Allow any whitespace
                    (              # Start of capturing group 2: matches an operator
                        =|!=|<=|>=|<|>|!~|Like  # Operators: =, !=, <=, >=, <, >, !~, Like
                    )              # End of capturing group 2
                    \s*            # Allow any whitespace
                    (              # Start of capturing group 3: matches the value
                        ""[^""]+""  # Match quoted values, like dates or strings
                        |          # OR
                        '[^']+'    # Match single-quoted values
                        |          # OR
                        [^\s)]+    # Match unquoted values until whitespace or closing parenthesis
                    )              # End of capturing group 3
                    \s*            # Allow any whitespace
                    \)?            # Optionally match a closing parenthesis
                ",
                RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

            return mySearchString;
        }

        /// <summary>
        /// Replaces expressions with correct database field names
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="node"></param>
        /// <returns></returns>
        public static ExpressionDescriptor ReplaceFieldNames<T>(ExpressionDescriptor node) where T : class
        {
            // Walks the whole tree in place and returns the same node objects. Every node,
            // internal or leaf, whose FieldName is a known client name gets its alias-qualified
            // name. Lookup ignores case, and unknown names are kept as written. For a type without
            // a table nothing changes. Example for SpatialItem: 'owner.username' becomes
            // '_User.Username', and 'catalogID' becomes '_SpatialItem.Name'.
            if (node == null)
                return null;

            // Define a nested dictionary for each entity type
            Dictionary<string, string> fieldReplacements = GetReplacementsForType<T>();

            // No mapped value is itself a key, because every target starts with an underscore
            // alias and no key does. Running the method twice therefore leaves the tree as it was
            // after the first run. The table is rebuilt at every visited node, so cost grows with
            // tree size.
            if (!string.IsNullOrEmpty(node.FieldName) && fieldReplacements.TryGetValue(node.FieldName, out var dbFieldName))
            {
                node.FieldName = dbFieldName; // Update the field name in the expression
            }

            // Recursively handle nested expressions
            node.LeftExpression = ReplaceFieldNames<T>(node.LeftExpression);
            node.RightExpression = ReplaceFieldNames<T>(node.RightExpression);

            return node;
        }

        /// <summary>
        /// Returns a fresh table mapping client field names to criteria property paths, whose
        /// prefix names an alias created in CreateBaseCriteriaForEntity. Several client names may
        /// share one target. Keys compare with OrdinalIgnoreCase and the initializer adds them one
        /// by one, so a new key that differs from an existing one only by letter case throws
        /// ArgumentException when the table is built.
        /// </summary>
        private static Dictionary<string, string> GetReplacementsForType<T>() where T : class
        {
            if (typeof(T) == typeof(CatalogUser))
            {
                // User fields reach the user's group and permission through the _Group and
                // _Permission aliases. 'permission.description' and 'PermissionLevels_Name' both
                // target the same permission column.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                   { "Id", "_User.Id" },
                    { "Username", "_User.Username" },
                    { "DisplayName", "_User.DisplayName" },
                    { "IsActive", "_User.IsActive" },
                    { "expirationDate", "_User.ExpireDate" },
                    { "resourceLimits.limitSessionsValue", "_User.LimitSessionsValue" },
                    { "resourceLimits.limitStorageValueMB", "_User.LimitStorageValueMB" },
                    { "permission.description", "_Permission.Description" },
                    { "storageUsed", "_User.TotalFileSize" },
                    { "PermissionLevels_Name", "_Permission.Description"},
                    {"group.name", "_Group.Name"}
                };
            }
            else if (typeof(T) == typeof(SpatialItem))
            {
                // Spatial item fields span the root and the joined user, data source, category,
                // alias and publish-level aliases. Except for _User, those joins exist only in
                // criteria built for non-deleted items. 'Name' and 'catalogID' both map to the
                // item name.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Id", "_SpatialItem.Id" },
                    { "Name", "_SpatialItem.Name" },
                    { "catalogID", "_SpatialItem.Name" },
                    { "type", "_SpatialItem.Type" },
                    { "dataSource.name", "_DataSource.Name" },
                    { "owner.username", "_User.Username" },
                    { "username", "_User.Username" },
                    { "ViewAccess", "_SpatialItem.ViewAccess" },
                    { "EditAccess", "_SpatialItem.EditAccess" },
                    { "PublishLevelReadId", "_PublishLevelRead.Id" },
                    { "publishLevelReadType", "_PublishLevelRead.Level" },
                    { "PublishLevelWriteId", "_PublishLevelWrite.Id" },
                    { "publishLevelWriteType", "_PublishLevelWrite.Level" },
                    { "Category_Id", "_Category.Id" },
                    { "category", "_Category.Path" },
                    { "Alias", "_SpatialItem.Alias" },
                    { "Alias1", "_Alias1.Alias" },
                    { "Alias2", "_Alias2.Alias" },
                    { "description", "_SpatialItem.Description" },
                    { "tags", "_SpatialItem.LayerTags" },
                    { "fileSize", "_SpatialItem.FileSize" },
                    { "createdAt", "_SpatialItem.LayerCreatedAt" },
                    { "deletedAt", "_SpatialItem.DeletedAt"}
                };
            }
            else if (typeof(T) == typeof(CatalogDataSource))
            {
                // 'dataSourceType' and 'Type' both map to the DataSourceType column. 'Server' and
                // 'diskPath' map to the connection server and path columns.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) // Case-insensitive keys
                {
                    { "Id", "_DataSource.Id" },
                    { "Name", "_DataSource.Name" },
                    { "dataSourceType", "_DataSource.DataSourceType" },
                    { "Server", "_DataSource.ConnServer" },
                    { "Description", "_DataSource.Description" },
                    { "diskPath", "_DataSource.ConnPath" },
                    { "autoScanPeriod", "_DataSource.AutoScan" },
                    { "Type", "_DataSource.DataSourceType" },
                    { "lastScanAt", "_DataSource.LastScanAt"}
                };
            }
            else if (typeof(T) == typeof(CatalogGroup))
            {
                // Group keys include short forms, 'LimitSession', 'LimitStorage', 'Status' and
                // 'datasource', that share targets with their long forms. '_DS' is the alias of
                // the group's data source join.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Id", "_Group.Id" },
                    { "Name", "_Group.Name" },
                    { "Description", "_Group.Description" },
                    { "resourceLimits.limitSessionsValue", "_Group.LimitSessionsValue" },
                    { "LimitSession", "_Group.LimitSessionsValue" },
                    { "resourceLimits.LimitStorageValueMB", "_Group.LimitStorageValueMB" },
                    { "LimitStorage", "_Group.LimitStorageValueMB" },
                    { "storageUsed", "_Group.TotalFileSize" },
                    { "isActive", "_Group.IsActive"},
                    { "Status", "_Group.IsActive"},
                    { "expirationDate", "_Group.ExpireDate"},
                    { "uploadDataSource.name", "_DS.Name" },
                    { "datasource", "_DS.Name" }
                };

            }
            else if (typeof(T) == typeof(CatalogSite))
            {
                // All site fields live on the root alias _Site. 'publicUrl' targets the Name
                // column, and 'Status' targets the IsActive column.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Id", "_Site.Id" },
                    { "Name", "_Site.Name" },
                    { "Description", "_Site.Description" },
                    { "Username", "_Site.Username" },
                    { "DisplayName", "_Site.DisplayName" },
                    { "Group", "_Site.Group" },
                    { "Role", "_Site.Role" },
                    { "resourceLimits.limitStorageValueMB", "_Site.LimitStorageValueMB" },
                    { "resourceLimits.limitSessionsValue", "_Site.LimitSessionsValue" },
                    { "storageUsed", "_Site.TotalFileSize" },
                    { "expirationDate", "_Site.ExpireDate" },
                    { "publicUrl", "_Site.Name" },
                    { "IsActive", "_Site.IsActive"},
                    { "Status", "_Site.IsActive"}
                };
            }

            // Entity types outside the five above get an empty table rather than an exception, so
            // ReplaceFieldNames leaves their trees untouched.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims outer whitespace, then removes one dangling ' AND' or ' OR' at the end of a built
        /// filter. Matching ignores case and needs the space before the word. Example: 'a = 1 and '
        /// becomes 'a = 1', and 'a = 1 AND AND' loses only its final AND. A null input throws at
        /// Trim, so callers must pass a string.
        /// </summary>
        public static string CleanSearchString(string searchString)
        {
            searchString = searchString.Trim();

            string andString = " AND";
            string orString = " OR";

            if (searchString.EndsWith(andString, StringComparison.OrdinalIgnoreCase))
            {
                // LastIndexOf finds the trailing occurrence that EndsWith just confirmed, so any
                // AND earlier in the text is kept. The remainder is trimmed again so that no
                // trailing space is left.
                searchString = searchString.Substring(0, searchString.LastIndexOf(andString, StringComparison.OrdinalIgnoreCase)).Trim();
            }
            else if (searchString.EndsWith(orString, StringComparison.OrdinalIgnoreCase))
            {
                searchString = searchString.Substring(0, searchString.LastIndexOf(orString, StringComparison.OrdinalIgnoreCase)).Trim();
            }

            return searchString;
        }

        /// <summary>
        /// Expands a pipe-separated type list into OR-ed equality clauses. It applies only when the
        /// text contains 'type=' with no spaces, in any case, together with a '|'. Example:
        /// 'type=A|B' becomes "type='A' OR type='B'". Every 'type=' is removed and the whole string
        /// is split on '|', so the input is expected to hold only the list; any other condition in
        /// it would end up inside one of the quoted values.
        /// </summary>
        public static string ReplacePipLineWithOrClauseForType(string searchString)
        {
            if (searchString.ToLower().Contains("type=") && searchString.Contains("|"))
            {
                searchString = searchString.Replace("type=", "", StringComparison.OrdinalIgnoreCase);
                var types = searchString.Split('|');
                // Each item is trimmed, so 'type=A | B' also gives "type='A' OR type='B'".
                searchString = string.Join(" OR ", types.Select(item => $"type='{item.Trim()}'"));
            }
            return searchString;
        }

        /// <summary>
        /// Appends ORDER BY terms for a client column name to the criteria and returns that same
        /// criteria; with no column it is returned unchanged. The name is first mapped through
        /// ClientToDbColumn, which throws NotSupportedException for a name not listed for T. Some
        /// columns get extra Id terms, so rows with equal primary values keep a fixed order from
        /// page to page. Columns without a special rule get one case-insensitive term in the
        /// requested direction.
        /// </summary>
        public static DetachedCriteria ApplySorting<T>(DetachedCriteria fetchCriteria, string sortByColumn = null, bool isOrderByDesc = true) where T : class
        {
            if (!string.IsNullOrEmpty(sortByColumn))
            {
                // From here on, sortByColumn holds an alias-qualified path such as
                // '_User.LimitSessionsValue', which the comparisons below test.
                sortByColumn = ClientToDbColumn<T>(sortByColumn);

                // For SpatialItem we need a case to sort by name. 
                // We have to include Id in its logic because it enforces a secondary sort on Id for cases where different layers might have the same name
                if (typeof(T) == typeof(SpatialItem))
                {
                    // Name ordering uses the bare root properties 'Name' and 'Id', with IgnoreCase
                    // on the name only. Both keys follow the same direction.
                    if (sortByColumn.Equals("_SpatialItem.Name", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                             .AddOrder(isOrderByDesc ? Order.Desc("Name").IgnoreCase() : Order.Asc("Name").IgnoreCase()) // Sort by Name
                             .AddOrder(isOrderByDesc ? Order.Desc("Id") : Order.Asc("Id"));            // Secondary sort by Id
                    }
                    else if (sortByColumn.Equals("_SpatialItem.LayerCreatedAt", StringComparison.OrdinalIgnoreCase) ||
                    sortByColumn.Equals("_SpatialItem.DeletedAt", StringComparison.OrdinalIgnoreCase))
                    {
                        // The two date columns get a single order term without IgnoreCase. Every
                        // other spatial item column falls through to the general case at the end.
                        return fetchCriteria
                             .AddOrder(isOrderByDesc ? Order.Desc(sortByColumn) : Order.Asc(sortByColumn));
                    }
                }
                else if (typeof(T) == typeof(CatalogUser))
                {
                    // For limit columns the flag sorts first and the value second, in the opposite
                    // direction. Descending lists flagged rows before the rest and orders values
                    // from low to high within each flag group; ascending reverses both. Id then
                    // breaks any remaining ties.
                    if (sortByColumn.Equals("_User.LimitSessionsValue", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                            .AddOrder(isOrderByDesc ? Order.Desc("_User.LimitSessionsFlag") : Order.Asc("_User.LimitSessionsFlag")) // if Flag = null => Desc false, if Flag = false => Desc false, if Flag = true => Desc true
                            .AddOrder(isOrderByDesc ? Order.Asc("_User.LimitSessionsValue") : Order.Desc("_User.LimitSessionsValue")) // Desc false => Asc value, Desc true => Desc value
                            .AddOrder(isOrderByDesc ? Order.Desc("_User.Id") : Order.Asc("_User.Id"));                                // Asc and Desc not matter for Id as it is always changing
                    }
                    else if (sortByColumn.Equals("_User.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                            .AddOrder(isOrderByDesc ? Order.Desc("_User.LimitStorageFlag") : Order.Asc("_User.LimitStorageFlag"))      // if Flag = null => Desc false, if Flag = false => Desc false, if Flag = true => Desc true
                            .AddOrder(isOrderByDesc ? Order.Asc("_User.LimitStorageValueMB") : Order.Desc("_User.LimitStorageValueMB"))// Desc false => Asc value, Desc true => Desc value
                            .AddOrder(isOrderByDesc ? Order.Desc("_User.Id") : Order.Asc("_User.Id"));                                 // Asc and Desc not matter for Id as it is always changing
                    }
                    else if (sortByColumn.Equals("_User.IsActive", StringComparison.OrdinalIgnoreCase))
                    {
                        // The full alias path is passed. SortByStatusAndExpiration strips it to
                        // the bare column because its SQL addresses the root row through this_.
                        return SortByStatusAndExpiration(fetchCriteria, "_User.ExpireDate", isOrderByDesc);
                    }
                }
                else if (typeof(T) == typeof(CatalogDataSource))
                {
                    // DataSource has no extra handling currently.
                }
                else if (typeof(T) == typeof(CatalogGroup))
                {
                    // Group limits use the same flag, value and Id ordering as user limits, on the
                    // group columns.
                    if (sortByColumn.Equals("_Group.LimitSessionsValue", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                            .AddOrder(isOrderByDesc ? Order.Desc("_Group.LimitSessionsFlag") : Order.Asc("_Group.LimitSessionsFlag")) // if Flag = null => Desc false, if Flag = false => Desc false, if Flag = true => Desc true
                            .AddOrder(isOrderByDesc ? Order.Asc("_Group.LimitSessionsValue") : Order.Desc("_Group.LimitSessionsValue")) // Desc false => Asc value, Desc true => Desc value
                            .AddOrder(isOrderByDesc ? Order.Desc("_Group.Id") : Order.Asc("_Group.Id"));                                // Asc and Desc not matter for Id as it is always changing
                    }
                    else if (sortByColumn.Equals("_Group.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                            .AddOrder(isOrderByDesc ? Order.Desc("_Group.LimitStorageFlag") : Order.Asc("_Group.LimitStorageFlag"))      // if Flag = null => Desc false, if Flag = false => Desc false, if Flag = true => Desc true
                            .AddOrder(isOrderByDesc ? Order.Asc("_Group.LimitStorageValueMB") : Order.Desc("_Group.LimitStorageValueMB"))// Desc false => Asc value, Desc true => Desc value
                            .AddOrder(isOrderByDesc ? Order.Desc("_Group.Id") : Order.Asc("_Group.Id"));                                 // Asc and Desc not matter for Id as it is always changing
                    }
                    else if (sortByColumn.Equals("_Group.IsActive", StringComparison.OrdinalIgnoreCase))
                    {
                        // Group status sorting uses the group's expiration column in the combined
                        // status expression.
                        return SortByStatusAndExpiration(fetchCriteria, "_Group.ExpireDate", isOrderByDesc);
                    }
                }
                else if (typeof(T) == typeof(CatalogSite))
                {
                    // Site limits use the same flag, value and Id ordering as user limits.
                    if (sortByColumn.Equals("_Site.LimitSessionsValue", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                            .AddOrder(isOrderByDesc ? Order.Desc("_Site.LimitSessionsFlag") : Order.Asc("_Site.LimitSessionsFlag")) // if Flag = null => Desc false, if Flag = false => Desc false, if Flag = true => Desc true
                            .AddOrder(isOrderByDesc ? Order.Asc("_Site.LimitSessionsValue") : Order.Desc("_Site.LimitSessionsValue")) // Desc false => Asc value, Desc true => Desc value
                            .AddOrder(isOrderByDesc ? Order.Desc("_Site.Id") : Order.Asc("_Site.Id"));                                // Asc and Desc not matter for Id as it is always changing
                    }
                    else if (sortByColumn.Equals("_Site.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase))
                    {
                        return fetchCriteria
                            .AddOrder(isOrderByDesc ? Order.Desc("_Site.LimitStorageFlag") : Order.Asc("_Site.LimitStorageFlag"))      // if Flag = null => Desc false, if Flag = false => Desc false, if Flag = true => Desc true
                            .AddOrder(isOrderByDesc ? Order.Asc("_Site.LimitStorageValueMB") : Order.Desc("_Site.LimitStorageValueMB"))// Desc false => Asc value, Desc true => Desc value
                            .AddOrder(isOrderByDesc ? Order.Desc("_Site.Id") : Order.Asc("_Site.Id"));                                 // Asc and Desc not matter for Id as it is always changing
                    }
                    else if (sortByColumn.Equals("_Site.IsActive", StringComparison.OrdinalIgnoreCase))
                    {
                        return SortByStatusAndExpiration(fetchCriteria, "_Site.ExpireDate", isOrderByDesc);
                    }
                    else if (sortByColumn.Equals("_Site.ExpireDate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only sites order their expiration date through
                        // OrderByDateSpecialHandling. User and group expiration dates fall through
                        // to the general case.
                        return OrderByDateSpecialHandling(fetchCriteria,"_Site.ExpireDate",isOrderByDesc);
                    }
                }

                // General case: one case-insensitive order term. Every data source column ends
                // here, as does any special-type column that no branch above returned for.
                return fetchCriteria.AddOrder(isOrderByDesc ? Order.Desc(sortByColumn).IgnoreCase() : Order.Asc(sortByColumn).IgnoreCase()); // General case for all types
            }

            return fetchCriteria;
        }

        /// <summary>
        /// Orders by one SQL string built from the raw row: the IsActive value concatenated with
        /// the expiration date. A date that is null or whose first ten characters are '0001-01-01'
        /// is replaced by a high sentinel string. String comparison then sorts by status first and
        /// by date within a status, with missing dates after every real one. Example, ascending: a
        /// row whose IsActive renders as 0 sorts before one that renders as 1. The SQL relies on
        /// '||' concatenation and SUBSTR being supported by the database.
        /// </summary>
        private static DetachedCriteria SortByStatusAndExpiration(DetachedCriteria criteria, string expirationColumn, bool isOrderByDesc)
        {
            // Strips any alias prefix, so '_User.ExpireDate' becomes 'ExpireDate'. The SQL reaches
            // the root table through this_, not through criteria aliases.
            if (!string.IsNullOrEmpty(expirationColumn) && expirationColumn.Contains('.'))
            {
                var myCol = expirationColumn;
                var location = expirationColumn.LastIndexOf('.') + 1;
                expirationColumn = myCol.Substring(location, myCol.Length - location);
            }

            // Both directions use the same expression, registered as the string projection
            // 'OrderByColumn'; only Asc or Desc differs.
            criteria = criteria.AddOrder(isOrderByDesc
                ? Order.Desc(Projections.SqlProjection(
                    $"this_.IsActive || " +
                    $"(CASE WHEN this_.{expirationColumn} IS NULL OR SUBSTR(this_.{expirationColumn}, 1, 10) = '0001-01-01' " +
                    $"THEN '9999-99-99 99:99:99999' ELSE this_.{expirationColumn} END)", new[] { "OrderByColumn" }, new IType[] { NHibernateUtil.String }))
                : Order.Asc(Projections.SqlProjection(
                    $"this_.IsActive || " +
                    $"(CASE WHEN this_.{expirationColumn} IS NULL OR SUBSTR(this_.{expirationColumn}, 1, 10) = '0001-01-01' " +
                    $"THEN '9999-99-99 99:99:99999' ELSE this_.{expirationColumn} END)", new[] { "OrderByColumn" }, new IType[] { NHibernateUtil.String }))
            );
            return criteria;
        }
        /// <summary>
        /// Orders by a date column so that default dates, those on or before '0001-01-02 00:00:00',
        /// are grouped apart from real ones, then by the date, then by id. A priority term, always
        /// sorted ascending, places the groups. Descending gives defaults -1 and real dates 1, so
        /// defaults come first. Ascending gives defaults 1 and real dates 0, so defaults come last.
        /// Example, ascending over real dates D1 &lt; D2 and one default: D1, D2, default.
        /// </summary>
        private static DetachedCriteria OrderByDateSpecialHandling(DetachedCriteria fetchCriteria,string expDateColumn, bool isOrderByDesc)
        {
            // This column is date handling that makes it so default 0000 dates are not considered
            string baseColumn = Regex.Replace(expDateColumn, @"^.*?\.", ""); // Remove table aliases

            // The regex drops everything up to the first dot, so '_Site.ExpireDate' becomes
            // 'ExpireDate', and that bare name goes into the raw SQL. 'OrderPriority' is both the
            // SQL alias and the projection alias.
            fetchCriteria.AddOrder(Order.Asc(Projections.SqlProjection(
    $"(CASE WHEN {baseColumn} <= '0001-01-02 00:00:00' THEN {(isOrderByDesc ? "-1" : "1")} ELSE {(isOrderByDesc ? "1" : "0")} END) as OrderPriority",
    new[] { "OrderPriority" },
    new[] { NHibernateUtil.Int32 })));
            fetchCriteria.AddOrder(isOrderByDesc
                          ? Order.Desc(baseColumn) // Or with Desc
                          : Order.Asc(baseColumn));
            // Lower-case 'id' is passed as the property name of the final tie-break, which follows
            // the same direction as the date.
            fetchCriteria.AddOrder(isOrderByDesc ? Order.Desc("id") : Order.Asc("id"));
    
            return fetchCriteria;
        }

        /// <summary>
        /// Builds the root criteria for T with the aliases that the filter, search and sort helpers
        /// refer to. When id is not -1 it narrows the criteria to one site, except for sites, and
        /// it always finishes by removing excluded types. CreateAlias without a join type makes an
        /// inner join, so rows lacking that association are left out; the other joins are left
        /// outer. isForDeleted means IsDeleted = true for items and data sources, IsActive = false
        /// for users and groups, and an Id filter for sites.
        /// </summary>
        public static DetachedCriteria CreateBaseCriteriaForEntity<T>(long id = -1, bool isForDeleted = false) where T : class
        {
            DetachedCriteria fetchCriteria;

            if (typeof(T) == typeof(SpatialItem))
            {
                fetchCriteria = DetachedCriteria.For<T>("_SpatialItem")
                    .CreateAlias("ItemUser", "_User")
                    .CreateAlias("_User.Site", "_Site");

                // Deleted-item criteria create only the user and site joins, so expressions naming
                // _Group, _DataSource, _Alias1, _Alias2, _Category or the publish-level aliases
                // cannot be applied to them.
                if (isForDeleted)
                {
                    
                    fetchCriteria.Add(Restrictions.Eq("_SpatialItem.IsDeleted", true)); // Special handling for auto-scan tasks for deleted layers                    
                }
                else
                {
                    fetchCriteria.CreateAlias("_User._Group", "_Group", JoinType.LeftOuterJoin) // _Group on ItemUser
                        .CreateAlias("dataSource", "_DataSource", JoinType.LeftOuterJoin)
                        .CreateAlias("Alias1", "_Alias1", JoinType.LeftOuterJoin)
                        .CreateAlias("Alias2", "_Alias2", JoinType.LeftOuterJoin)
                        .CreateAlias("CategoryItem", "_Category", JoinType.LeftOuterJoin)
                        .CreateAlias("PublishLevelRead", "_PublishLevelRead", JoinType.LeftOuterJoin)
                        .CreateAlias("PublishLevelWrite", "_PublishLevelWrite", JoinType.LeftOuterJoin);
                }

                // Items are restricted through their owning user's site, so an item belongs to the
                // site of the user who owns it.
                if (id != -1)
                {
                   fetchCriteria.Add(Restrictions.Eq("_Site.Id", id));
                }
            }
            else if (typeof(T) == typeof(CatalogDataSource))
            {
                // Exclude Type for DataSource

                fetchCriteria = DetachedCriteria.For<T>("_DataSource")
                     .CreateAlias("_DataSource.Site", "_Site");

                // Without isForDeleted no deletion condition is added, so deleted and non-deleted
                // data sources both match.
                if (isForDeleted)
                {
                    fetchCriteria.Add(Restrictions.Eq("_DataSource.IsDeleted", true));
                }
                if (id != -1)
                {
                    fetchCriteria.Add(Restrictions.Eq("_Site.Id", id));
                }


            }
            else if (typeof(T) == typeof(CatalogUser))
            {
                // The group and permission joins are left outer, so users without a group or
                // permission still match. The site join is inner.
                fetchCriteria = DetachedCriteria.For<T>("_User")
                    .CreateAlias("_User.Site", "_Site")
                    .CreateAlias("_User._Group", "_Group", JoinType.LeftOuterJoin) // _Group on user
                    .CreateAlias("_User.Permission", "_Permission", JoinType.LeftOuterJoin);
                // On deleted users IsActive is set to false
                if (isForDeleted)
                {
                    fetchCriteria.Add(Restrictions.Eq("_User.IsActive", false));
                }
                // restrict so user can only search within a portal
                if (id != -1)
                {
                    fetchCriteria.Add(Restrictions.Eq("_Site.Id", id));
                }
            }
            else if (typeof(T) == typeof(CatalogGroup))
            {
                // Both the Site and _DataSource joins are inner, so a group lacking either is not
                // returned.
                fetchCriteria = DetachedCriteria.For<T>("_Group")
                    .CreateAlias("Site", "_Site")
                    .CreateAlias("_DataSource", "_DS");

                if (isForDeleted)
                {
                    //IsActive refers to deleted = true(!active) and undeleted = false (active)
                    fetchCriteria.Add(Restrictions.Eq("_Group.IsActive", false));
                }
                // restrict so group can only search within a portal
                if (id != -1)
                {
                    fetchCriteria.Add(Restrictions.Eq("_Site.Id", id));
                }
            }
            else if (typeof(T) == typeof(CatalogSite))
            {
                // exclude type - customerPortal does not have a Type.
                fetchCriteria = DetachedCriteria.For<T>("_Site");
                // For sites, id applies only when isForDeleted is true, and then it selects the
                // site with that Id. Without the flag, every site matches.
                if (isForDeleted)
                {
                    fetchCriteria.Add(Restrictions.Eq("_Site.Id", id));
                }
            }
            else
            {
                // A new entity type needs a branch here and matching entries in the other per-type
                // helpers; otherwise it fails at this point.
                throw new NotSupportedException($"The type {typeof(T).Name} is not supported by {nameof(CreateBaseCriteriaForEntity)}.");
            }

            // Exclude Unsupported types
            fetchCriteria = CriteriaExcludedTypes<T>(fetchCriteria);

            return fetchCriteria;
        }

        /// <summary>
        /// Adds a NOT IN test on the type column so the listed type values never appear: four item
        /// types for spatial items and one type for data sources. Other entity types pass through
        /// unchanged. The restriction is added to the given criteria object, which is also the one
        /// returned.
        /// </summary>
        public static DetachedCriteria CriteriaExcludedTypes<T>(DetachedCriteria criteria) where T : class
        {
            // useColumn is set together with matchArray, so it is never empty when the restriction
            // below is added.
            string useColumn = "";
            Object[] matchArray = null;
            if (typeof(T) == typeof(SpatialItem))
            {
                matchArray = new Object[] { SpatialItemType.Unsupported, SpatialItemType.OSM, SpatialItemType.ResourcesFolder, SpatialItemType.TerraExplorerProjectMobile };
                useColumn = "_SpatialItem.Type";
            }
            else if (typeof(T) == typeof(CatalogDataSource))
            {
                matchArray = new Object[] { CatalogDataSourceType.OSM };
                useColumn = "_DataSource.DataSourceType";
            }
            if (matchArray != null)
            criteria.Add(Restrictions.Not(Restrictions.In(useColumn, matchArray)));
            return criteria;
        }

        /// <summary>
        /// Builds an OR group for a single free-text search term and tests it against several
        /// columns of T, depending on what the text parses as. Like terms use MatchMode.Anywhere,
        /// so they test containment. Text that parses as a whole number, date or boolean also adds
        /// equality tests on the matching typed columns. For any other T the disjunction stays
        /// empty.
        /// </summary>
        public static Disjunction CreateSearchAnyWhereForEntity<T>(string searchString, Metadata metadata) where T : class
        {
            Disjunction multiCriteria = Restrictions.Disjunction();

            if (typeof(T) == typeof(SpatialItem))
            {
                // For spatial items, a whole-number term is tested only against the Id; none of
                // the text columns are searched.
                if (long.TryParse(searchString, out long result))
                {
                    // For a value that is just a number (example: 621391), there is a strong likelihood that this is an Id to a catalog item
                    multiCriteria.Add(Restrictions.Eq("_SpatialItem.Id", result));
                }
                else
                {
                    // Every Like term targets an alias joined in the non-deleted item criteria. A
                    // term such as 'roads.42', text then a dot then a whole number, also adds Name
                    // = 'roads' and Id = 42 as two separate OR terms.
                    multiCriteria.Add(Restrictions.Like("_SpatialItem.Name", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_SpatialItem.Description", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_SpatialItem.LayerTags", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_Category.Path", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_DataSource.Name", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_User.Username", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_Alias1.Alias", searchString, MatchMode.Anywhere))
                        .Add(Restrictions.Like("_Alias2.Alias", searchString, MatchMode.Anywhere));

                    // Special handling for substitute type. Map the description name to enum and wrap them into criteria.
                    if (!string.IsNullOrEmpty(searchString) && searchString.Contains('.'))
                    {
                        // Find the last occurrence of '.'
                        int lastIndexOfDot = searchString.LastIndexOf('.');

                        // Extract the part before the last '.'
                        string namePart = searchString.Substring(0, lastIndexOfDot);

                        // Check if the part after the last '.' is a valid number
                        if (long.TryParse(searchString.Substring(lastIndexOfDot + 1), out long id))
                        {
                            // If valid, match on the name part and the id
                            multiCriteria.Add(Restrictions.Eq("_SpatialItem.Name", namePart))
                                     .Add(Restrictions.Eq("_SpatialItem.Id", id));
                        }
                    }
                    // Enum members whose display value contains the term, ignoring case, are added
                    // as equality tests. Each compares the type column, rendered through the str
                    // function, against the member's name. The term thus also finds rows stored
                    // under a member whose display text contains it.
                    metadata.Enums.TryGetValue("SpatialItemType", out var itemTypes);
                    foreach (var x in itemTypes.Where(x => x.Value.Contains(searchString, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        multiCriteria.Add(Restrictions.Eq(Projections.SqlFunction("str", NHibernateUtil.String, Projections.Property("_SpatialItem.Type")), x.Name));
                    }
                }
            }
            else if (typeof(T) == typeof(CatalogSite))
            {
                // Because Name is the publicUrl on a Portal
                multiCriteria.Add(Restrictions.Like("Name", searchString, MatchMode.Anywhere));
                // Site properties are used without an alias because the site is the root entity.
                multiCriteria.Add(Restrictions.Like("Description", searchString, MatchMode.Anywhere));

                // A numeric term is compared with the Id and with both limit columns. The three
                // TryParse calls give the same result, so these tests appear together or not at
                // all. Example: '50' adds Id = 50, LimitSessionsValue = 50 and LimitStorageValueMB
                // = 50.
                if (long.TryParse(searchString, out long id))
                {
                    multiCriteria.Add(Restrictions.Eq("Id", id));
                }
                // DateTime.TryParse follows the current culture, so which texts count as dates
                // depends on the server settings. A parsed date is compared for exact equality,
                // time included.
                if (DateTime.TryParse(searchString, out DateTime expDate))
                {
                    multiCriteria.Add(Restrictions.Eq("ExpireDate", expDate));
                }
                if (long.TryParse(searchString, out long sessionLimit))
                {
                    multiCriteria.Add(Restrictions.Eq("LimitSessionsValue", sessionLimit));
                }
                if (long.TryParse(searchString, out long storageLimit))
                {
                    multiCriteria.Add(Restrictions.Eq("LimitStorageValueMB", storageLimit));
                }

            }
            else if (typeof(T) == typeof(CatalogGroup))
            {
                // For groups, name and description are always searched. A numeric term adds Id and
                // both limits, 'true' or 'false' in any case adds IsActive, and a parsable date
                // adds ExpireDate.
                multiCriteria.Add(Restrictions.Like("_Group.Name", searchString, MatchMode.Anywhere));
                multiCriteria.Add(Restrictions.Like("_Group.Description", searchString, MatchMode.Anywhere));
                if (long.TryParse(searchString, out long id))
                {
                    multiCriteria.Add(Restrictions.Eq("_Group.Id", id));
                }
                if (bool.TryParse(searchString, out bool result))
                {
                    multiCriteria.Add(Restrictions.Eq("_Group.IsActive", result));
                }
                if (DateTime.TryParse(searchString, out DateTime expDate))
                {
                    multiCriteria.Add(Restrictions.Eq("_Group.ExpireDate", expDate));
                }
                if (long.TryParse(searchString, out long sessionLimit))
                {
                    multiCriteria.Add(Restrictions.Eq("_Group.LimitSessionsValue", sessionLimit));
                }
                if (long.TryParse(searchString, out long storageLimit))
                {
                    multiCriteria.Add(Restrictions.Eq("_Group.LimitStorageValueMB", storageLimit));
                }
            }
            else if (typeof(T) == typeof(CatalogUser))
            {
                // For users, the text columns include the joined group name and permission
                // description. The typed tests follow the group pattern but have no Id test.
                multiCriteria.Add(Restrictions.Like("_User.Username", searchString, MatchMode.Anywhere));
                multiCriteria.Add(Restrictions.Like("_User.DisplayName", searchString, MatchMode.Anywhere));
                multiCriteria.Add(Restrictions.Like("_Group.Name", searchString, MatchMode.Anywhere));
                multiCriteria.Add(Restrictions.Like("_Permission.Description", searchString, MatchMode.Anywhere));
                if (bool.TryParse(searchString, out bool result))
                {
                    multiCriteria.Add(Restrictions.Eq("_User.IsActive", result));
                }
                if (DateTime.TryParse(searchString, out DateTime expDate))
                {
                    multiCriteria.Add(Restrictions.Eq("_User.ExpireDate", expDate));
                }
                if (long.TryParse(searchString, out long sessionLimit))
                {
                    multiCriteria.Add(Restrictions.Eq("_User.LimitSessionsValue", sessionLimit));
                }
                if (long.TryParse(searchString, out long storageLimit))
                {
                    multiCriteria.Add(Restrictions.Eq("_User.LimitStorageValueMB", storageLimit));
                }
            }
            else if (typeof(T) == typeof(CatalogDataSource))
            {
                if (long.TryParse(searchString, out long result))
                {
                    // For a value that is just a number (example: 7), it's for data source Id.
                    multiCriteria.Add(Restrictions.Eq("_DataSource.Id", result));
                }
                else
                {
                    // A non-numeric term searches name, description and connection path.
                    multiCriteria.Add(Restrictions.Like("_DataSource.Name", searchString, MatchMode.Anywhere));
                    multiCriteria.Add(Restrictions.Like("_DataSource.Description", searchString, MatchMode.Anywhere));
                    multiCriteria.Add(Restrictions.Like("_DataSource.ConnPath", searchString, MatchMode.Anywhere));
                }
            }

            return multiCriteria;
        }

        /// <summary>
        /// Maps one client column name to its alias-qualified path for sorting, comparing without
        /// case. For each of the five known types an unlisted name throws NotSupportedException,
        /// and for any other T the result is null. This list is kept apart from
        /// GetReplacementsForType and differs from it; for example, 'ispublicproject' exists only
        /// here. A column must appear in both to be both filterable and sortable. A null column
        /// throws at Equals.
        /// </summary>
        public static string ClientToDbColumn<T>(string column)
        {
            string myString = null;

            if (typeof(T) == typeof(SpatialItem))
            {
                // The first matching branch wins. No two entries test the same name, so their
                // order does not change the result.
                myString = column.Equals("Id", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.Id" :
                    column.Equals("Name", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.Name" :
                    column.Equals("catalogID", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.Name" :
                    column.Equals("type", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.Type" :
                    column.Equals("dataSource.name", StringComparison.OrdinalIgnoreCase) ? "_DataSource.Name" :
                    column.Equals("owner.username", StringComparison.OrdinalIgnoreCase) ? "_User.Username" :
                    column.Equals("username", StringComparison.OrdinalIgnoreCase) ? "_User.Username" :
                    column.Equals("ViewAccess", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.ViewAccess" :
                    column.Equals("EditAccess", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.EditAccess" :
                    column.Equals("PublishLevelReadId", StringComparison.OrdinalIgnoreCase) ? "_PublishLevelRead.Id" :
                    column.Equals("publishLevelReadType", StringComparison.OrdinalIgnoreCase) ? "_PublishLevelRead.Level" : // It can be sorted as string - no need to add any
                    column.Equals("PublishLevelWriteId", StringComparison.OrdinalIgnoreCase) ? "_PublishLevelWrite.Id" :
                    column.Equals("publishLevelWriteType", StringComparison.OrdinalIgnoreCase) ? "_PublishLevelWrite.Level" : // It can be sorted as string - no need to add any
                    column.Equals("Category_Id", StringComparison.OrdinalIgnoreCase) ? "_Category.Id" :
                    column.Equals("category", StringComparison.OrdinalIgnoreCase) ? "_Category.Path" :
                    column.Equals("Alias", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.Alias" :
                    column.Equals("Alias1", StringComparison.OrdinalIgnoreCase) ? "_Alias1.Alias" :
                    column.Equals("Alias2", StringComparison.OrdinalIgnoreCase) ? "_Alias2.Alias" :
                    column.Equals("description", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.Description" :
                    column.Equals("tags", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.LayerTags" :
                    column.Equals("fileSize", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.FileSize" :
                    column.Equals("createdAt", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.LayerCreatedAt" :
                    column.Equals("ispublicproject", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.IsPublicProject" :
                    column.Equals("deletedAt", StringComparison.OrdinalIgnoreCase) ? "_SpatialItem.DeletedAt":
                    null;

                // Throw an exception if no match was found
                if (myString == null)
                {
                    throw new NotSupportedException($"The column '{column}' is not supported for {nameof(SpatialItem)}.");
                }

                // The spatial branch returns here; the other branches fall through to the shared
                // return at the end.
                return myString;
            }
            else if (typeof(T) == typeof(CatalogUser))
            {
                myString = column.Equals("Id", StringComparison.OrdinalIgnoreCase) ? "_User.Id" :
                    column.Equals("Username", StringComparison.OrdinalIgnoreCase) ? "_User.Username" :
                    column.Equals("DisplayName", StringComparison.OrdinalIgnoreCase) ? "_User.DisplayName" :
                    column.Equals("IsActive", StringComparison.OrdinalIgnoreCase) ? "_User.IsActive" :
                    column.Equals("expirationDate", StringComparison.OrdinalIgnoreCase) ? "_User.ExpireDate" :
                    column.Equals("resourceLimits.limitSessionsValue", StringComparison.OrdinalIgnoreCase) ? "_User.LimitSessionsValue" :
                    column.Equals("resourceLimits.limitStorageValueMB", StringComparison.OrdinalIgnoreCase) ? "_User.LimitStorageValueMB" :
                    column.Equals("permission.description", StringComparison.OrdinalIgnoreCase) ? "_Permission.Description" :
                    column.Equals("storageUsed", StringComparison.OrdinalIgnoreCase) ? "_User.TotalFileSize" :
                    column.Equals("PermissionLevels_Name", StringComparison.OrdinalIgnoreCase) ? "_Permission.Description" :
                    column.Equals("group.name", StringComparison.OrdinalIgnoreCase) ? "_Group.Name" :
                    null;

                // Throw an exception if no match was found
                if (myString == null)
                {
                    throw new NotSupportedException($"The column '{column}' is not supported for {nameof(CatalogUser)}.");
                }
            }
            else if (typeof(T) == typeof(CatalogDataSource))
            {
                myString = column.Equals("Id", StringComparison.OrdinalIgnoreCase) ? "_DataSource.Id" :
                    column.Equals("Name", StringComparison.OrdinalIgnoreCase) ? "_DataSource.Name" :
                    column.Equals("dataSourceType", StringComparison.OrdinalIgnoreCase) ? "_DataSource.DataSourceType" :
                    column.Equals("Server", StringComparison.OrdinalIgnoreCase) ? "_DataSource.ConnServer" :
                    column.Equals("Description", StringComparison.OrdinalIgnoreCase) ? "_DataSource.Description" :
                    column.Equals("diskPath", StringComparison.OrdinalIgnoreCase) ? "_DataSource.ConnPath" :
                    column.Equals("autoScanPeriod", StringComparison.OrdinalIgnoreCase) ? "_DataSource.AutoScan" :
                    column.Equals("lastScanAt", StringComparison.OrdinalIgnoreCase) ? "_DataSource.LastScanAt" :
                    null;

                // Throw an exception if no match was found
                if (myString == null)
                {
                    throw new NotSupportedException($"The column '{column}' is not supported for {nameof(CatalogDataSource)}.");
                }
            }
            else if (typeof(T) == typeof(CatalogSite))
            {
                myString = column.Equals("Id", StringComparison.OrdinalIgnoreCase) ? "_Site.Id" :
                    column.Equals("Name", StringComparison.OrdinalIgnoreCase) ? "_Site.Name" :
                    column.Equals("Description", StringComparison.OrdinalIgnoreCase) ? "_Site.Description" :
                    column.Equals("Username", StringComparison.OrdinalIgnoreCase) ? "_Site.Username" :
                    column.Equals("DisplayName", StringComparison.OrdinalIgnoreCase) ? "_Site.DisplayName" :
                    column.Equals("Group", StringComparison.OrdinalIgnoreCase) ? "_Site.Group" :
                    column.Equals("Role", StringComparison.OrdinalIgnoreCase) ? "_Site.Role" :
                    column.Equals("resourceLimits.limitStorageValueMB", StringComparison.OrdinalIgnoreCase) ? "_Site.LimitStorageValueMB" :
                    column.Equals("resourceLimits.limitSessionsValue", StringComparison.OrdinalIgnoreCase) ? "_Site.LimitSessionsValue" :
                    column.Equals("storageUsed", StringComparison.OrdinalIgnoreCase) ? "_Site.TotalFileSize" :
                    column.Equals("expirationDate", StringComparison.OrdinalIgnoreCase) ? "_Site.ExpireDate" :
                    column.Equals("publicUrl", StringComparison.OrdinalIgnoreCase) ? "_Site.Name" :
                    column.Equals("IsActive", StringComparison.OrdinalIgnoreCase) ? "_Site.IsActive" :
                    column.Equals("Status", StringComparison.OrdinalIgnoreCase) ? "_Site.IsActive" :
                    null;

                // Throw an exception if no match was found
                if (myString == null)
                {
                    throw new NotSupportedException($"The column '{column}' is not supported for {nameof(CatalogSite)}.");
                }
            }
            else if (typeof(T) == typeof(CatalogGroup))
            {
                // Group sorting accepts 'isActive' but not the 'Status', 'LimitSession' or
                // 'LimitStorage' forms that group filtering maps.
                myString = column.Equals("Id", StringComparison.OrdinalIgnoreCase) ? "_Group.Id" :
                    column.Equals("Name", StringComparison.OrdinalIgnoreCase) ? "_Group.Name" :
                    column.Equals("Description", StringComparison.OrdinalIgnoreCase) ? "_Group.Description" :
                    column.Equals("resourceLimits.limitSessionsValue", StringComparison.OrdinalIgnoreCase) ? "_Group.LimitSessionsValue" :
                    column.Equals("resourceLimits.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase) ? "_Group.LimitStorageValueMB" :
                    column.Equals("storageUsed", StringComparison.OrdinalIgnoreCase) ? "_Group.TotalFileSize" :
                    column.Equals("uploadDataSource.name", StringComparison.OrdinalIgnoreCase) ? "_DS.Name" :
                    column.Equals("isActive", StringComparison.OrdinalIgnoreCase) ? "_Group.IsActive":
                    column.Equals("expirationDate", StringComparison.OrdinalIgnoreCase) ? "_Group.ExpireDate" :
                    null;

                // Throw an exception if no match was found
                if (myString == null)
                {
                    throw new NotSupportedException($"The column '{column}' is not supported for {nameof(CatalogGroup)}.");
                }
            }

            return myString;
        }

        /// <summary>
        /// The needs to handle filters that sound like a certain column but maps against a different one that
        /// is not serchable in the overal expression. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="node"></param>
        /// <returns></returns>
        public static ExpressionDescriptor HandleComplexColumnsForEntity<T>(ExpressionDescriptor node, Metadata metadata = null)
        {
            // Rewrites leaf conditions whose client meaning needs a different or compound database
            // test, recursing through internal nodes and replacing their children in place. It
            // matches the alias-qualified names that ReplaceFieldNames produces, so it expects a
            // renamed tree. A leaf with no matching rule is returned as the same object. Some
            // rules modify the leaf itself, others return new nodes. metadata supplies the enum
            // tables used for type, publish level, data source type and permission lookups.
            if (node == null)
                return null;


            // Only leaves are rewritten. A rewrite may turn a leaf into a subtree, and the parent
            // then holds that subtree in the leaf's place.
            if (node.LeftExpression == null && node.RightExpression == null)
            {
                if (typeof(T) == typeof(SpatialItem))
                {
                    if (string.Equals(node.FieldName, "_SpatialItem.Name", StringComparison.OrdinalIgnoreCase) ||
    (node.LeftExpression != null && string.Equals(node.LeftExpression.FieldName, "_SpatialItem.Name", StringComparison.OrdinalIgnoreCase)))
                    {
                        // A name value containing a dot may be a 'base.id' reference. Example:
                        // 'roads.42' becomes (Name Like 'roads' AND Id = 42). If the text after
                        // the last dot is not a whole number, or the dot is the first character,
                        // no branch returns and the leaf falls through unchanged to the end.
                        if (node.FieldValue?.ToString().Contains('.')==true)
                        {
                            // special case for where we have Name.id
                            // baseName.id Naming is the standard schema for creating a unique layer name in projects
                            var fullName = node.FieldValue.ToString();
                            int lastDotIndex = fullName.LastIndexOf('.');
                            if (lastDotIndex > 0)
                            {
                                var baseName = fullName.Substring(0, lastDotIndex);
                                var idPart = fullName.Substring(lastDotIndex + 1);

                                if (long.TryParse(idPart, out var parsedId))
                                {
                                    // The name part uses Like rather than the original operator,
                                    // and the id part always compares with '='.
                                    var nameExpression = new ExpressionDescriptor
                                    {
                                        FieldName = "_SpatialItem.Name",
                                        ComparisonOperator = "Like",
                                        FieldValue = baseName
                                    };

                                    var idExpression = new ExpressionDescriptor
                                    {
                                        FieldName = "_SpatialItem.Id",
                                        ComparisonOperator = "=",
                                        FieldValue = parsedId
                                    };

                                    // This node Name.id structure replaces the one coming in: Name == Name.id
                                    var nameGroup = new ExpressionDescriptor
                                    {
                                        LeftExpression = nameExpression,
                                        LogicalOperator = "AND",
                                        RightExpression = idExpression,
                                        ComparisonOperator = "="
                                    };
                                    // For '!=' the whole group is wrapped in a node that carries
                                    // '!=' and has only a left child, instead of each part being
                                    // negated separately.
                                    if (node.ComparisonOperator == "!=")
                                    {
                                        // stripping eq operator in downstream builder to avoid nesting i.e. eq ( id ( = Name.id ))
                                        return new ExpressionDescriptor
                                        {
                                            LeftExpression = nameGroup,
                                            ComparisonOperator = "!="
                                        };
                                    }
                                        // Any other operator, such as '=' or 'Like', returns the
                                        // plain AND group.
                                        return nameGroup;
                                }
                            }
                        }
                        else
                        {
                            // Normal Name Filter is handled unchanged 
                            return new ExpressionDescriptor
                            {
                                FieldName = "_SpatialItem.Name",
                                ComparisonOperator = node.ComparisonOperator,
                                FieldValue = node.FieldValue
                            };
                        }
                    }
                    // type or publishLevelWriteType can be a string and matched to a metadata/enum entry - the .Id will be the key if set=
                    else if (string.Equals(node.FieldName, "_PublishLevelWrite.Level", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(node.FieldName, "_PublishLevelRead.Level", StringComparison.OrdinalIgnoreCase))
                    {
                        // Publish levels are filtered by Id rather than by level text. Each
                        // metadata item whose Value or Key matches the term contributes its Number
                        // as an Id comparison, and the comparisons are joined by OR. Example: '='
                        // with a term equal to one item's Key, whose Number is 3, yields
                        // _PublishLevelRead.Id = 3.
                        var idFieldName = string.Equals(node.FieldName, "_PublishLevelRead.Level", StringComparison.OrdinalIgnoreCase)
                            ? "_PublishLevelRead.Id"
                            : "_PublishLevelWrite.Id";

                        // If metadata is null or has no 'PublishLevelType' table, the test is
                        // false and the leaf is returned unchanged.
                        if (metadata?.Enums.TryGetValue("PublishLevelType", out var publishLevels) == true)
                        {
                            List<MetadataItem> matches;

                            switch (node.ComparisonOperator)
                            {
                                // 'Like' and '~' test containment, while '=' and '!=' test exact
                                // text; both ignore case. Any other operator finds nothing, which
                                // leaves the leaf unchanged.
                                case "Like":
                                    matches = publishLevels.Where(x => x.Value.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Key.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "~":
                                    matches = publishLevels.Where(x => x.Value.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Key.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "=":
                                    matches = publishLevels.Where(x => x.Value.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Key.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "!=":
                                    matches = publishLevels.Where(x => x.Value.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Key.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                default:
                                    matches = new List<MetadataItem>();
                                    break;
                            }

                            if (matches.Any())
                            {
                                ExpressionDescriptor expr = null;
                                foreach (var match in matches)
                                {
                                    var newExpr = new ExpressionDescriptor
                                    {
                                        FieldName = idFieldName,
                                        ComparisonOperator = node.ComparisonOperator,     // Preserve Like, ~, =, or !=
                                        FieldValue = Convert.ToInt64(match.Number)
                                    };

                                    // The chain grows leftward: three matches give ((a OR b) OR
                                    // c).
                                    expr = expr == null ? newExpr : new ExpressionDescriptor
                                    {
                                        LeftExpression = expr,
                                        LogicalOperator = "OR",
                                        RightExpression = newExpr
                                    };
                                }
                                return expr;
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "_SpatialItem.Alias", StringComparison.OrdinalIgnoreCase))
                    {
                        // The leaf itself is renamed in place to the first alias column and
                        // becomes the left side. The copy on the second alias keeps the same
                        // operator and value, so a row matches when either alias satisfies the
                        // test.
                        node.FieldName = "_Alias1.Alias";
                        var rightSide = new ExpressionDescriptor
                        {
                            FieldName = "_Alias2.Alias",
                            ComparisonOperator = node.ComparisonOperator,
                            FieldValue = node.FieldValue
                        };
                        return new ExpressionDescriptor
                        {
                            LeftExpression = node,
                            LogicalOperator = "OR",
                            RightExpression = rightSide
                        };
                    }
                    else if (string.Equals(node.FieldName, "_SpatialItem.Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (metadata.Enums.TryGetValue("SpatialItemType", out var publishLevels))
                        {
                            List<MetadataItem> matches;
                            // The operator is lower-cased for the switch, so 'LIKE' and 'Like'
                            // both test containment on the member Name or Value.
                            switch (node.ComparisonOperator.ToLower())
                            {
                                case "like":
                                    matches = publishLevels.Where(x => x.Name.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "~":
                                    matches = publishLevels.Where(x => x.Name.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "=":
                                    matches = publishLevels.Where(x => x.Name.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "!=":
                                    matches = publishLevels.Where(x => x.Name.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                default:
                                    matches = new List<MetadataItem>();
                                    break;
                            }

                            if (matches.Any())
                            {
                                if (node.ComparisonOperator == "!=")
                                {
                                    // For '!=' each match is expanded through
                                    // EnumHelper.GetCombinedEnumFlags on its Key into type values
                                    // to exclude. A match yielding nothing contributes its own
                                    // Name instead. The HashSet drops duplicates across matches,
                                    // and the result is an AND chain of Type != value.
                                    var allExcludedTypes = new HashSet<string>();

                                    foreach (var match in matches)
                                    {
                                        var excludedTypes = EnumHelper.GetCombinedEnumFlags<SpatialItemType>(match.Key);

                                        if (excludedTypes != null && excludedTypes.Any())
                                        {
                                            allExcludedTypes.UnionWith(excludedTypes);
                                        }
                                        else
                                        {
                                            // If no combined enum flags found, exclude just the match itself.
                                            allExcludedTypes.Add(match.Name);
                                        }
                                    }

                                    // If we have no values to exclude, fall back to a plain inequality on the given value
                                    if (!allExcludedTypes.Any())
                                    {
                                        return new ExpressionDescriptor
                                        {
                                            FieldName = "_SpatialItem.Type",
                                            ComparisonOperator = "!=",
                                            FieldValue = node.FieldValue
                                        };
                                    }

                                    // Build criteria to exclude all these types
                                    ExpressionDescriptor expr = null;
                                    foreach (var typeValue in allExcludedTypes)
                                    {
                                        var newExpr = new ExpressionDescriptor
                                        {
                                            FieldName = "_SpatialItem.Type",
                                            ComparisonOperator = "!=",
                                            FieldValue = typeValue
                                        };
                                        expr = expr == null ? newExpr : new ExpressionDescriptor
                                        {
                                            LeftExpression = expr,
                                            LogicalOperator = "AND",
                                            RightExpression = newExpr
                                        };
                                    }
                                    return expr;
                                }
                                else
                                {
                                    // For the other operators the result is Type = name for each
                                    // match. It is ORed with Type = each value that
                                    // EnumHelper.GetCombinedEnumFlags returns for the match's
                                    // Value, so one term can select several stored types.
                                    ExpressionDescriptor expr = null;
                                    foreach (var match in matches)
                                    {
                                        var newExpr = new ExpressionDescriptor
                                        {
                                            FieldName = "_SpatialItem.Type",
                                            ComparisonOperator = "=",
                                            FieldValue = match.Name
                                        };
                                        expr = expr == null ? newExpr : new ExpressionDescriptor
                                        {
                                            LeftExpression = expr,
                                            LogicalOperator = "OR",
                                            RightExpression = newExpr
                                        };
                                    }
                                    // Collect the combined enum flag values of every match
                                    var values = new List<string>();
                                    foreach (var match in matches)
                                    {
                                        values.AddRange(EnumHelper.GetCombinedEnumFlags<SpatialItemType>(match.Value));
                                    }
                                    // Loop through all and filter with OR operator
                                    foreach (var filter in values)
                                    {
                                        var additionalFilter = new ExpressionDescriptor
                                        {
                                            FieldName = "_SpatialItem.Type",
                                            ComparisonOperator = "=",
                                            FieldValue = filter
                                        };

                                        // Each extra filter takes the chain built so far as its
                                        // left side, which keeps the OR chain left-nested.
                                        expr = new ExpressionDescriptor
                                        {
                                            LeftExpression = expr,
                                            LogicalOperator = "OR",
                                            RightExpression = additionalFilter
                                        };
                                    }
                                    return expr;
                                }
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "_SpatialItem.LayerCreatedAt", StringComparison.OrdinalIgnoreCase))
                    {
                        // Surrounding double quotes are removed from the value. For '>' and '>=',
                        // rows holding the minimum date '0001-01-01 00:00:00' are also included
                        // through an OR. For '<' and '<=', those rows are excluded through an AND
                        // !=. Any other operator returns just the unquoted comparison. The same
                        // rule is applied below to LastScanAt and to user, site and group
                        // expiration dates.
                        string fieldValue = node.FieldValue?.ToString()?.Trim('"');
                        var personalFilters = new ExpressionDescriptor
                        {
                            FieldName = "_SpatialItem.LayerCreatedAt",
                            ComparisonOperator = node.ComparisonOperator,
                            FieldValue = fieldValue
                        };
                        if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_SpatialItem.LayerCreatedAt",
                                ComparisonOperator = "=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "OR",
                                RightExpression = rightSide
                            };
                        }
                        else if (node.ComparisonOperator == "<" || node.ComparisonOperator == "<=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_SpatialItem.LayerCreatedAt",
                                ComparisonOperator = "!=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "AND",
                                RightExpression = rightSide
                            };
                        }
                        return personalFilters;
                    }
                    else if (string.Equals(node.FieldName, "_Category.Id", StringComparison.OrdinalIgnoreCase))
                    {
                        // Category Id = 0 becomes an IS NULL test on the category Id. Other values
                        // and operators leave the leaf unchanged.
                        if (string.Equals(node.FieldName, "_Category.Id", StringComparison.OrdinalIgnoreCase) && string.Equals(node.ComparisonOperator, "=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.Equals(node.FieldValue?.ToString(), "0", StringComparison.OrdinalIgnoreCase))
                            {
                               
                                return new ExpressionDescriptor
                                {
                                    FieldName = "_Category.Id",
                                    ComparisonOperator = "IS",
                                    FieldValue = "NULL"
                                };
                            }
                        }
                          
                    }
                }
                else if (typeof(T) == typeof(CatalogDataSource))
                {
                    // This branch tests the name 'dataSourceType'. The term is compared with
                    // 'CatalogDataSourceType' entries by Name or Value, and the leaf becomes OR-ed
                    // equality on the matching names. '!=' and any operator other than like, '~'
                    // and '=' find nothing, so the leaf stays unchanged.
                    if (string.Equals(node.FieldName, "dataSourceType", StringComparison.OrdinalIgnoreCase))
                    {
                        if (metadata?.Enums.TryGetValue("CatalogDataSourceType", out var catalogDataSourceTypes) == true)
                        {
                            List<MetadataItem> matches;

                            switch (node.ComparisonOperator.ToLower())
                            {
                                case "like":
                                    matches = catalogDataSourceTypes.Where(x => x.Name.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "~":
                                    matches = catalogDataSourceTypes.Where(x => x.Name.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "=":
                                    matches = catalogDataSourceTypes.Where(x => x.Name.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase) || x.Value.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                default:
                                    matches = new List<MetadataItem>();
                                    break;
                            }

                            if (matches.Any())
                            {
                                ExpressionDescriptor expr = null;
                                foreach (var match in matches)
                                {
                                    var newExpr = new ExpressionDescriptor
                                    {
                                        FieldName = "_DataSource.DataSourceType",
                                        ComparisonOperator = "=",
                                        FieldValue = match.Name
                                    };

                                    expr = expr == null ? newExpr : new ExpressionDescriptor
                                    {
                                        LeftExpression = expr,
                                        LogicalOperator = "OR",
                                        RightExpression = newExpr
                                    };
                                }

                                if (expr == null) {
                                    expr = new ExpressionDescriptor
                                    {
                                        FieldName = "1",
                                        ComparisonOperator = "=",
                                        FieldValue = "2"
                                    };
                                }


                                return expr;
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "AutoScan", StringComparison.OrdinalIgnoreCase))
                    {
                        // After quotes are stripped, 'true' or '1' becomes boolean true and
                        // 'false' or '0' becomes false, ignoring case for the words. Any other
                        // value stays as written. The leaf is changed in place.
                        var fieldValue = node.FieldValue?.ToString()?.Trim('\'', '"');
                        if (!string.IsNullOrEmpty(fieldValue))
                        {
                            if (fieldValue.Equals("True", StringComparison.OrdinalIgnoreCase) || fieldValue == "1")
                            {
                                node.FieldValue = true;
                            }
                            else if (fieldValue.Equals("False", StringComparison.OrdinalIgnoreCase) || fieldValue == "0")
                            {
                                node.FieldValue = false;
                            }
                        }
                        return node;
                    }
                    else if (string.Equals(node.FieldName, "_DataSource.LastScanAt", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same minimum-date handling as for item creation dates, applied to the
                        // last scan time.
                        string fieldValue = node.FieldValue?.ToString()?.Trim('"');
                        var personalFilters = new ExpressionDescriptor
                        {
                            FieldName = "_DataSource.LastScanAt",
                            ComparisonOperator = node.ComparisonOperator,
                            FieldValue = fieldValue
                        };
                        if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_DataSource.LastScanAt",
                                ComparisonOperator = "=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "OR",
                                RightExpression = rightSide
                            };
                        }
                        else if (node.ComparisonOperator == "<" || node.ComparisonOperator == "<=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_DataSource.LastScanAt",
                                ComparisonOperator = "!=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "AND",
                                RightExpression = rightSide
                            };
                        }
                        return personalFilters;
                    }
                }
                else if (typeof(T) == typeof(CatalogUser))
                {
                    // Permission descriptions are matched against the names in the
                    // 'UserPermissionType' table: '~' tests containment and '=' tests equality.
                    // The leaf becomes OR-ed equality on every matching name. Example: '~' with
                    // 'adm' turns into Description = each name that contains 'adm'. With no
                    // matches the leaf stays unchanged.
                    if (string.Equals(node.FieldName, "_Permission.Description", StringComparison.OrdinalIgnoreCase))
                    {
                        // Retrieve the list of available permissions (levels)
                        if (metadata?.Enums.TryGetValue("UserPermissionType", out var users) == true)
                        {
                            List<MetadataItem> matches;

                            switch (node.ComparisonOperator.ToLower())
                            {
                                case "~":
                                    matches = users.Where(x => x.Name.Contains(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                case "=":
                                    matches = users.Where(x => x.Name.Equals(node.FieldValue.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                                    break;
                                default:
                                    matches = new List<MetadataItem>();
                                    break;
                            }



                            if (matches.Any())
                            {
                                ExpressionDescriptor expr = null;
                                foreach (var match in matches)
                                {
                                    var newExpr = new ExpressionDescriptor
                                    {
                                        FieldName = "_Permission.Description",
                                        ComparisonOperator = "=",
                                        FieldValue = match.Name
                                    };

                                    expr = expr == null ? newExpr : new ExpressionDescriptor
                                    {
                                        LeftExpression = expr,
                                        LogicalOperator = "OR",
                                        RightExpression = newExpr
                                    };
                                }
                                return expr;
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "_User.IsActive", StringComparison.OrdinalIgnoreCase))
                    {
                        // Status words map to IsActive and ExpireDate. 'Expired' means active with
                        // an expiration date before now but on or after '0001-01-02'. 'Active'
                        // means active with a date from now on, or a date before '0001-01-02'.
                        // 'Not Active' means IsActive = false. Only '=' is handled; other words or
                        // operators leave the leaf unchanged.
                        var fieldValue = node.FieldValue?.ToString();
                        var comparisonOperator = node.ComparisonOperator;

                        if (string.Equals(fieldValue, "Expired", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                var isActiveExpr = new ExpressionDescriptor { FieldName = "_User.IsActive", ComparisonOperator = "=", FieldValue = true };
                                // Now is read in UTC at the moment of the rewrite and embedded as
                                // ISO text. The comparison therefore uses that fixed instant
                                // rather than the time the query runs.
                                var expDateExpr = new ExpressionDescriptor { FieldName = "_User.ExpireDate", ComparisonOperator = "<", FieldValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                                var expDateBeforeNewDate = new ExpressionDescriptor { FieldName = "_User.ExpireDate", ComparisonOperator = ">=", FieldValue = "0001-01-02" };
                                return new ExpressionDescriptor
                                {
                                    LeftExpression = expDateExpr,
                                    LogicalOperator = "AND",
                                    RightExpression = new ExpressionDescriptor
                                    {
                                        LeftExpression = isActiveExpr,
                                        LogicalOperator = "AND",
                                        RightExpression = expDateBeforeNewDate
                                    }
                                };
                            }
                        }
                        else if (string.Equals(fieldValue, "Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                var isActiveExpr = new ExpressionDescriptor { FieldName = "_User.IsActive", ComparisonOperator = "=", FieldValue = true };
                                var expDateExpr = new ExpressionDescriptor { FieldName = "_User.ExpireDate", ComparisonOperator = ">=", FieldValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                                // Dates before '0001-01-02' are treated as never expiring, which
                                // is why 'Active' accepts them and 'Expired' excludes them.
                                var expDateNewDate = new ExpressionDescriptor { FieldName = "_User.ExpireDate", ComparisonOperator = "<", FieldValue = "0001-01-02" };
                                var expDateOr = new ExpressionDescriptor
                                {
                                    LeftExpression = expDateExpr,
                                    LogicalOperator = "OR",
                                    RightExpression = expDateNewDate
                                };
                                return new ExpressionDescriptor
                                {
                                    LeftExpression = isActiveExpr,
                                    LogicalOperator = "AND",
                                    RightExpression = expDateOr
                                };
                            }
                        }
                        else if (string.Equals(fieldValue, "Not Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                return new ExpressionDescriptor
                                {
                                    FieldName = "_User.IsActive",
                                    ComparisonOperator = "=",
                                    FieldValue = false
                                };
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "_User.LimitSessionsValue", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling for unlimited flag being set
                        if (node.ComparisonOperator == "<")
                        {
                            // '<' on the session limit also requires LimitSessionsFlag = true,
                            // while '>' and '>=' also admit rows whose limit is 0. '<=' and '='
                            // are left unchanged. The original leaf is reused as the left side.
                            var flagSideExpr = new ExpressionDescriptor { FieldName = "_User.LimitSessionsFlag", ComparisonOperator = "=", FieldValue = true };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = node,
                                LogicalOperator = "AND",
                                RightExpression = flagSideExpr
                            };
                        }
                        else if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var leftNode = node;
                            var rightNode = new ExpressionDescriptor { FieldName = "_User.LimitSessionsValue", ComparisonOperator = "=", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = leftNode,
                                LogicalOperator = "OR",
                                RightExpression = rightNode
                            };
                        }
                    }

                    else if (string.Equals(node.FieldName, "_User.ExpireDate", StringComparison.OrdinalIgnoreCase))
                    {
                        string fieldValue = node.FieldValue?.ToString()?.Trim('"');
                        var personalFilters = new ExpressionDescriptor
                        {
                            FieldName = "_User.ExpireDate",
                            ComparisonOperator = node.ComparisonOperator,
                            FieldValue = fieldValue
                        };
                        if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_User.ExpireDate",
                                ComparisonOperator = "=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "OR",
                                RightExpression = rightSide
                            };

                        }
                        else if (node.ComparisonOperator == "<" || node.ComparisonOperator == "<=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_User.ExpireDate",
                                ComparisonOperator = "!=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "AND",
                                RightExpression = rightSide
                            };
                        }
                        return personalFilters;
                    }
                    else if (string.Equals(node.FieldName, "_User.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling for unlimited flag being set
                        if (node.ComparisonOperator == "<")
                        {
                            // Storage limits test the value itself. '<' adds LimitStorageValueMB >
                            // 0, so zero limits are excluded, while '>' and '>=' also admit 0.
                            var flagSideExpr = new ExpressionDescriptor { FieldName = "_User.LimitStorageValueMB", ComparisonOperator = ">", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = node,
                                LogicalOperator = "AND",
                                RightExpression = flagSideExpr
                            };
                        }
                        else if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var leftNode = node;
                            var rightNode = new ExpressionDescriptor { FieldName = "_User.LimitStorageValueMB", ComparisonOperator = "=", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = leftNode,
                                LogicalOperator = "OR",
                                RightExpression = rightNode
                            };
                        }
                    }
                    else if (string.Equals(node.FieldName, "_User.TotalFileSize", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling to convert MB to Bytes
                        if (node.FieldValue != null && double.TryParse(node.FieldValue.ToString(), out var megabytes))
                        {
                            // The client gives megabytes and the column holds bytes: 1.5 becomes
                            // 1.5 * 1024 * 1024 = 1572864. The cast drops any fractional byte. A
                            // value that does not parse as a double leaves the leaf unchanged.
                            var bytes = (long)(megabytes * 1024 * 1024);
                            return new ExpressionDescriptor { FieldName = "_User.TotalFileSize", ComparisonOperator = node.ComparisonOperator, FieldValue = bytes };
                        }
                    }
                }
                else if (typeof(T) == typeof(CatalogSite))
                {
                    // Site limits follow the same session and storage rules as users, on the site
                    // columns.
                    if (string.Equals(node.FieldName, "_Site.LimitSessionsValue", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling for unlimited flag being set
                        if (node.ComparisonOperator == "<")
                        {
                            var flagSideExpr = new ExpressionDescriptor { FieldName = "_Site.LimitSessionsFlag", ComparisonOperator = "=", FieldValue = true };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = node,
                                LogicalOperator = "AND",
                                RightExpression = flagSideExpr
                            };
                        }
                        else if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var leftNode = node;
                            var rightNode = new ExpressionDescriptor { FieldName = "_Site.LimitSessionsValue", ComparisonOperator = "=", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = leftNode,
                                LogicalOperator = "OR",
                                RightExpression = rightNode
                            };
                        }
                    }
                    else if (string.Equals(node.FieldName, "_Site.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling for unlimited flag being set
                        if (node.ComparisonOperator == "<")
                        {
                            var flagSideExpr = new ExpressionDescriptor { FieldName = "_Site.LimitStorageValueMB", ComparisonOperator = ">", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = node,
                                LogicalOperator = "AND",
                                RightExpression = flagSideExpr
                            };
                        }
                        else if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var leftNode = node;
                            var rightNode = new ExpressionDescriptor { FieldName = "_Site.LimitStorageValueMB", ComparisonOperator = "=", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = leftNode,
                                LogicalOperator = "OR",
                                RightExpression = rightNode
                            };
                        }
                    }
                    else if (string.Equals(node.FieldName, "_Site.IsActive", StringComparison.OrdinalIgnoreCase))
                    {
                        // Site status words expand exactly as for users, on the site's IsActive
                        // and ExpireDate columns.
                        var fieldValue = node.FieldValue?.ToString();
                        var comparisonOperator = node.ComparisonOperator;

                        if (string.Equals(fieldValue, "Expired", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                var isActiveExpr = new ExpressionDescriptor { FieldName = "_Site.IsActive", ComparisonOperator = "=", FieldValue = true };
                                var expDateExpr = new ExpressionDescriptor { FieldName = "_Site.ExpireDate", ComparisonOperator = "<", FieldValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                                var expDateBeforeNewDate = new ExpressionDescriptor { FieldName = "_Site.ExpireDate", ComparisonOperator = ">=", FieldValue = "0001-01-02" };
                                return new ExpressionDescriptor
                                {
                                    LeftExpression = expDateExpr,
                                    LogicalOperator = "AND",
                                    RightExpression = new ExpressionDescriptor
                                    {
                                        LeftExpression = isActiveExpr,
                                        LogicalOperator = "AND",
                                        RightExpression = expDateBeforeNewDate
                                    }
                                };
                            }
                        }
                        else if (string.Equals(fieldValue, "Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                var isActiveExpr = new ExpressionDescriptor { FieldName = "_Site.IsActive", ComparisonOperator = "=", FieldValue = true };
                                var expDateExpr = new ExpressionDescriptor { FieldName = "_Site.ExpireDate", ComparisonOperator = ">=", FieldValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                                var expDateNewDate = new ExpressionDescriptor { FieldName = "_Site.ExpireDate", ComparisonOperator = "<", FieldValue = "0001-01-02" };
                                var expDateOr = new ExpressionDescriptor
                                {
                                    LeftExpression = expDateExpr,
                                    LogicalOperator = "OR",
                                    RightExpression = expDateNewDate
                                };
                                return new ExpressionDescriptor
                                {
                                    LeftExpression = isActiveExpr,
                                    LogicalOperator = "AND",
                                    RightExpression = expDateOr
                                };
                            }
                        }
                        else if (string.Equals(fieldValue, "Not Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                return new ExpressionDescriptor
                                {
                                    FieldName = "_Site.IsActive",
                                    ComparisonOperator = "=",
                                    FieldValue = false
                                };
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "_Site.ExpireDate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Site expiration dates get the same minimum-date handling as the other
                        // date columns.
                        string fieldValue = node.FieldValue?.ToString()?.Trim('"');
                        var personalFilters = new ExpressionDescriptor
                        {
                            FieldName = "_Site.ExpireDate",
                            ComparisonOperator = node.ComparisonOperator,
                            FieldValue = fieldValue
                        };
                        if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_Site.ExpireDate",
                                ComparisonOperator = "=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "OR",
                                RightExpression = rightSide
                            };

                        }
                        else if (node.ComparisonOperator == "<" || node.ComparisonOperator == "<=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_Site.ExpireDate",
                                ComparisonOperator = "!=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "AND",
                                RightExpression = rightSide
                            };
                        }
                        return personalFilters;
                    }
                    else if (string.Equals(node.FieldName, "_Site.TotalFileSize", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling to convert MB to Bytes
                        if (node.FieldValue != null && double.TryParse(node.FieldValue.ToString(), out var megabytes))
                        {
                            // Same megabyte-to-byte conversion as for users: 2 becomes 2097152.
                            var bytes = (long)(megabytes * 1024 * 1024);
                            return new ExpressionDescriptor { FieldName = "_Site.TotalFileSize", ComparisonOperator = node.ComparisonOperator, FieldValue = bytes };
                        }
                    }
                }
                else if (typeof(T) == typeof(CatalogGroup))
                {
                    // Group limits follow the same session and storage rules as users and sites.
                    if (string.Equals(node.FieldName, "_Group.LimitSessionsValue", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling for unlimited flag being set
                        if (node.ComparisonOperator == "<")
                        {
                            var flagSideExpr = new ExpressionDescriptor { FieldName = "_Group.LimitSessionsFlag", ComparisonOperator = "=", FieldValue = true };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = node,
                                LogicalOperator = "AND",
                                RightExpression = flagSideExpr
                            };
                        }
                        else if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var leftNode = node;
                            var rightNode = new ExpressionDescriptor { FieldName = "_Group.LimitSessionsValue", ComparisonOperator = "=", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = leftNode,
                                LogicalOperator = "OR",
                                RightExpression = rightNode
                            };
                        }
                    }
                    else if (string.Equals(node.FieldName, "_Group.LimitStorageValueMB", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling for unlimited flag being set
                        if (node.ComparisonOperator == "<")
                        {
                            var flagSideExpr = new ExpressionDescriptor { FieldName = "_Group.LimitStorageValueMB", ComparisonOperator = ">", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = node,
                                LogicalOperator = "AND",
                                RightExpression = flagSideExpr
                            };
                        }
                        else if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var leftNode = node;
                            var rightNode = new ExpressionDescriptor { FieldName = "_Group.LimitStorageValueMB", ComparisonOperator = "=", FieldValue = "0" };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = leftNode,
                                LogicalOperator = "OR",
                                RightExpression = rightNode
                            };
                        }
                    }
                    else if (string.Equals(node.FieldName, "_Group.IsActive", StringComparison.OrdinalIgnoreCase))
                    {
                        // Group status words expand as for users and sites.
                        var fieldValue = node.FieldValue?.ToString();
                        var comparisonOperator = node.ComparisonOperator;

                        if (string.Equals(fieldValue, "Expired", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                var isActiveExpr = new ExpressionDescriptor { FieldName = "_Group.IsActive", ComparisonOperator = "=", FieldValue = true };
                                var expDateExpr = new ExpressionDescriptor { FieldName = "_Group.ExpireDate", ComparisonOperator = "<", FieldValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                                var expDateBeforeNewDate = new ExpressionDescriptor { FieldName = "_Group.ExpireDate", ComparisonOperator = ">=", FieldValue = "0001-01-02" };
                                return new ExpressionDescriptor
                                {
                                    LeftExpression = expDateExpr,
                                    LogicalOperator = "AND",
                                    RightExpression = new ExpressionDescriptor
                                    {
                                        LeftExpression = isActiveExpr,
                                        LogicalOperator = "AND",
                                        RightExpression = expDateBeforeNewDate
                                    }
                                };
                            }
                        }
                        else if (string.Equals(fieldValue, "Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                var isActiveExpr = new ExpressionDescriptor { FieldName = "_Group.IsActive", ComparisonOperator = "=", FieldValue = true };
                                var expDateExpr = new ExpressionDescriptor { FieldName = "_Group.ExpireDate", ComparisonOperator = ">=", FieldValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                                var expDateNewDate = new ExpressionDescriptor { FieldName = "_Group.ExpireDate", ComparisonOperator = "<", FieldValue = "0001-01-02" };
                                var expDateOr = new ExpressionDescriptor
                                {
                                    LeftExpression = expDateExpr,
                                    LogicalOperator = "OR",
                                    RightExpression = expDateNewDate
                                };
                                return new ExpressionDescriptor
                                {
                                    LeftExpression = isActiveExpr,
                                    LogicalOperator = "AND",
                                    RightExpression = expDateOr
                                };
                            }
                        }
                        else if (string.Equals(fieldValue, "Not Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (comparisonOperator == "=")
                            {
                                return new ExpressionDescriptor
                                {
                                    FieldName = "_Group.IsActive",
                                    ComparisonOperator = "=",
                                    FieldValue = false
                                };
                            }
                        }
                    }
                    else if (string.Equals(node.FieldName, "_Group.ExpireDate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Group expiration dates get the same minimum-date handling.
                        string fieldValue = node.FieldValue?.ToString()?.Trim('"');
                        var personalFilters = new ExpressionDescriptor
                        {
                            FieldName = "_Group.ExpireDate",
                            ComparisonOperator = node.ComparisonOperator,
                            FieldValue = fieldValue
                        };
                        if (node.ComparisonOperator == ">" || node.ComparisonOperator == ">=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_Group.ExpireDate",
                                ComparisonOperator = "=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "OR",
                                RightExpression = rightSide
                            };

                        }
                        else if (node.ComparisonOperator == "<" || node.ComparisonOperator == "<=")
                        {
                            var rightSide = new ExpressionDescriptor
                            {
                                FieldName = "_Group.ExpireDate",
                                ComparisonOperator = "!=",
                                FieldValue = "0001-01-01 00:00:00"
                            };
                            return new ExpressionDescriptor
                            {
                                LeftExpression = personalFilters,
                                LogicalOperator = "AND",
                                RightExpression = rightSide
                            };
                        }
                        return personalFilters;
                    }
                    else if (string.Equals(node.FieldName, "_Group.TotalFileSize", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add handling to convert MB to Bytes
                        if (node.FieldValue != null && double.TryParse(node.FieldValue.ToString(), out var megabytes))
                        {
                            // Same conversion: 10 MB becomes 10485760 bytes.
                            var bytes = (long)(megabytes * 1024 * 1024);
                            return new ExpressionDescriptor { FieldName = "_Group.TotalFileSize", ComparisonOperator = node.ComparisonOperator, FieldValue = bytes };
                        }
                    }
                }
                // Leaves of other types, or leaves that no rule above returned for, are handed
                // back unchanged.
                return node;
            }

            // Internal nodes keep their own fields; only their children are replaced by the
            // rewritten subtrees, so the input tree is modified in place.
            node.LeftExpression = HandleComplexColumnsForEntity<T>(node.LeftExpression, metadata);
            node.RightExpression = HandleComplexColumnsForEntity<T>(node.RightExpression,metadata);

            return node;
        }
        
        /// <summary>
        /// Counts the deleted and the matching records, then fetches one page of results.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="_catalogDB"></param>
        /// <param name="maxRecords"></param>
        /// <param name="skipRecords"></param>
        /// <param name="fetchCriteria"></param>
        /// <param name="countSearchCriteria"></param>
        /// <param name="countDeletedCriteria"></param>
        /// <returns></returns>
        /// <exception cref="HibernateException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public static async Task<(List<T>, long searchCount, long deletedCount, string SanitizedQuery, string SanitizedASTTree)> ExecuteCriteriaAsync<T>(
    CatalogDB _catalogDB, int? maxRecords, int? skipRecords,
    DetachedCriteria fetchCriteria, DetachedCriteria countSearchCriteria, DetachedCriteria countDeletedCriteria) where T : class
        {
            // Runs the deleted-count query, then the search-count query, then the fetch, one after
            // another. Each runs in its own stateless session, which is disposed once its result
            // arrives. Each query runs synchronously inside Task.Run on a thread-pool thread, and
            // a count that comes back null is taken as 0.
            long totalCountForDeleted = 0;
            long totalCountForSearch = 0;

            try
            {
                // Task 1: Count the deleted records using DetachedCriteria
                using (var session = _catalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    // countDeletedCriteria must yield a single value, such as a row-count
                    // projection; UniqueResult throws if more than one row comes back.
                    totalCountForDeleted = await Task.Run(() =>
                        countDeletedCriteria.GetExecutableCriteria(session)
                            .UniqueResult<long?>() ?? 0);
                }

                // Task 2: Count the search records using DetachedCriteria
                using (var session = _catalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    totalCountForSearch = await Task.Run(() =>
                        countSearchCriteria.GetExecutableCriteria(session)
                            .UniqueResult<long?>() ?? 0);
                }

                // We need to set FirstResult after getting  count
                if (skipRecords != null && skipRecords > 0)
                {
                    // skipRecords is used as a 1-based position: 1 gives first result 0, and 11
                    // gives 10. Null or 0 leaves the offset unset.
                    fetchCriteria.SetFirstResult(Math.Max(skipRecords.Value - 1, 0));
                }

                // We only want to set MaxResults if MaxRecords is greater than 0, otherwise this will return 0 results.
                if (maxRecords != null && maxRecords > 0)
                {
                    // Paging affects only fetchCriteria. The counts above come from separate
                    // criteria, so they report totals across all pages.
                    fetchCriteria.SetMaxResults(Math.Max(maxRecords.Value, 0));
                }

                // Task 3: Execute the fetch query using DetachedCriteria
                using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    // The stateless session returns entities that no session tracks, and the list
                    // is copied with ToList.
                    List<T> results = await Task.Run(() =>
                        fetchCriteria.GetExecutableCriteria(session).List<T>().ToList());

                    // The last two tuple items are always empty strings here.
                    return (results, totalCountForSearch, totalCountForDeleted,"","");
                }
            }
            catch (HibernateException ex)
            {
                // NHibernate errors are logged and rethrown as a new HibernateException that wraps
                // the original. It is thrown from a catch block, so the general catch below does
                // not handle it again.
                LanriDor.Logger.Error($"NHibernate error: {ex.Message}",ex);
                throw new HibernateException($"An NHibernate error occurred: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its full text and wrapped in
                // InvalidOperationException, so query failures reach callers as one of these two
                // exception types.
                LanriDor.Logger.Error($"Unexpected error: {ex}",ex);
                throw new InvalidOperationException($"An unexpected error occurred: {ex.Message}", ex);
            }
        }
    }
}
