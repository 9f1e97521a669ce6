/*
 * Reconciles a layer's stored access grants with the entities picked for it, converts entity
 * selections to and from text, and refreshes a layer's bounding boxes. HandleAccesses works only
 * on the lists the caller passes in. It fills one list with grants to create and another with
 * grants to delete, and it updates the caller's current list to match, so the caller does the
 * persisting. ParseEntities reads JSON that StringifyEntities writes, and it falls back to an
 * older bracket-and-semicolon text form. UpdateBoundingBox copies block coordinates into the
 * source box, reprojects them to WGS84 for the lat/lon box, and saves the item through
 * UpdateLayers.
 */
using MySql.Data.MySqlClient;
using LanriDor.SFSDataAdapters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Web;
using NHibernate;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Xml.XPath;
using System.Text.Json;
using System.Reflection.Metadata;

namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        #region Class constants

        private static object o_LockInstance = new object();

        /// <summary>
        /// A set of spatial item types, used as a membership lookup; HashSet makes Contains a
        /// constant-time check.
        /// </summary>
        private static readonly HashSet<SpatialItemType> FORCE_TYPES = new HashSet<SpatialItemType>
        {
            SpatialItemType.TerraExplorerProject, SpatialItemType.TerraExplorerProjectMobile, SpatialItemType.TerraExplorerProjectWeb, SpatialItemType.RasterComplex,
            SpatialItemType.Imagery, SpatialItemType.Elevation
        };
        
        

        /// <summary>
        /// Maps each publish level to its display text. The localization calls run once, during
        /// static initialization, and the dictionary keeps those results.
        /// </summary>
        private static Dictionary<PublishLevelType, string> _PublishLevelTypes =
            new Dictionary<PublishLevelType, string>
            {
                {PublishLevelType.None, Localization.L._("PublishLevelType_None")},
                {PublishLevelType.Private, Localization.L._("PublishLevelType_Private")},
                {PublishLevelType.Group, Localization.L._("PublishLevelType_Group")},
                {PublishLevelType.Site, Localization.L._("PublishLevelType_Site")},
                {PublishLevelType.All, Localization.L._("PublishLevelType_All")},
                {PublishLevelType.SelectedList, Localization.L._("PublishLevelType_SelectedList")}
            };

        /// <summary>
        /// Maps block-width labels to widths in meters, each step roughly half of the one before.
        /// The kilometre entries are multiplied in int arithmetic and then widened, for example
        /// 40075 * 1000 = 40075000. The metre entries are stored as written, for example "9783 m"
        /// maps to 9783.
        /// </summary>
        public static readonly Dictionary<string, long> BLOCK_WIDTH_VALUES = new Dictionary<string, long>
        {
            {"40075 km", 40075 * 1000},
            {"20037 km", 20037 * 1000},
            {"10018 km", 10018 * 1000},
            {"5009 km", 5009 * 1000},
            {"2504 km", 2504 * 1000},
            {"1252 km", 1252 * 1000},
            {"626 km", 626 * 1000},
            {"313 km", 313 * 1000},
            {"156 km", 156 * 1000},
            {"78 km", 78 * 1000},
            {"39 km", 39 * 1000},
            {"19 km", 19 * 1000},
            {"9783 m", 9783},
            {"4891 m", 4891},
            {"2445 m", 2445},
            {"1222 m", 1222},
            {"611 m", 611},
            {"305 m", 305},
            {"152 m", 152},
            {"76 m", 76},
            {"38 m", 38},
            {"19 m", 19},
            {"9 m", 9}
        };

        #endregion

        /// <summary>
        /// Paging and sorting defaults: 20 records, none skipped, no sort column, ascending order
        /// and no excluded ids. As a record it compares by value.
        /// </summary>
        public record SearchRecord(long? siteId, string columnName, string searchString, int? maxRecords=20, int? skipRecords=0, string sortByColumn="", bool? isOrderByDesc=false, List<long> excludeIds=null);

        /// <summary>
        /// Mutates all three lists in place, and every grant in currentLayerAccesses must have
        /// non-null Layer and Access. The first pass adds a grant for each fully checked entity
        /// that lacks one. The second pass queues for removal every grant on this layer and access
        /// type whose site, group or user is no longer selected. Site grants are touched only when
        /// isSuperAdminHandlingAccesses is true; otherwise site entities and existing site grants
        /// are left as they are.
        /// </summary>
        public void HandleAccesses(SpatialItem targetLayer, List<EntityDetails> selectedEntities, List<LayerAccess> currentLayerAccesses, LayerAccessType accessType, bool isSuperAdminHandlingAccesses, List<LayerAccess> layerAccessesToAdd, List<LayerAccess> layerAccessesToRemove)
        {

            foreach (var entity in selectedEntities)
            {
                // We skip all partially checked entities
                if (entity.IsPartialChecked)
                    continue;

                // If we deciding on sites we need to handle it
                if (entity.TypeOfEntity == EntityType.Site && isSuperAdminHandlingAccesses)
                {
                    // Skips the site if a grant already exists for the same layer, access type and
                    // site.
                    if (currentLayerAccesses.Any(x => x.Layer.Id == targetLayer.Id && x.Access.Id == (int)accessType &&
                                                     x.Site != null && x.Site.Id == entity.EntityId))
                        continue;

                    // The site is referenced by an Id-only object, so only its key is carried into
                    // the new grant.
                    var layerAccess = new LayerAccess() {
                        Layer = targetLayer,
                        Access = new AccessType() { Id = (int) accessType },
                        Site = new CatalogSite() { Id = entity.EntityId }
                    };

                    layerAccessesToAdd.Add(layerAccess);
                    // Adding the grant to the current list as well means a repeated entity later
                    // in the input finds it and is skipped. It also lets the removal pass see the
                    // grant and keep it, because its entity is selected.
                    currentLayerAccesses.Add(layerAccess);
                }

                // If we're deciding on groups we need to handle it
                if (entity.TypeOfEntity == EntityType.Group)
                {
                    if (currentLayerAccesses.Any(x => x.Layer.Id == targetLayer.Id && x.Access.Id == (int)accessType &&
                                                     x.Group != null && x.Group.Id == entity.EntityId))
                        continue;

                    var layerAccess = new LayerAccess() {
                        Layer = targetLayer,
                        Access = new AccessType() { Id = (int) accessType },
                        Group = new CatalogGroup() { Id = entity.EntityId }
                    };

                    layerAccessesToAdd.Add(layerAccess);
                    currentLayerAccesses.Add(layerAccess);
                }

                // If we're deciding on users we need to handle it
                if (entity.TypeOfEntity == EntityType.User)
                {
                    // Uses the same duplicate test as the site and group branches, written as a
                    // negated condition instead of a continue.
                    if (!currentLayerAccesses.Any(x => x.Layer.Id == targetLayer.Id && x.Access.Id == (int)accessType &&
                                                     x.User != null && x.User.Id == entity.EntityId))
                    {
                        var layerAccess = new LayerAccess() {
                            Layer = targetLayer,
                            Access = new AccessType() { Id = (int) accessType },
                            User = new CatalogUser() { Id = entity.EntityId }
                        };

                        layerAccessesToAdd.Add(layerAccess);
                        currentLayerAccesses.Add(layerAccess);
                    }
                }
            }

            // Ids are collected and removed after the loop because currentLayerAccesses cannot be
            // changed while it is being enumerated.
            HashSet<long> accessIdsToClean = new HashSet<long>();
            // Only remove the ones we possibly can
            foreach (var access in currentLayerAccesses)
            {
                if (access.Layer.Id == targetLayer.Id && access.Access.Id == (int) accessType)
                {
                    if (access.Site != null && isSuperAdminHandlingAccesses)
                    {
                        // This selection check does not look at IsPartialChecked, so a partially
                        // checked entity keeps its existing grant even though the first pass never
                        // adds one for it.
                        if (selectedEntities.Any(x =>
                                x.TypeOfEntity == EntityType.Site && x.EntityId == access.Site.Id))
                            continue;
                    
                        layerAccessesToRemove.Add(access);
                        accessIdsToClean.Add(access.Id);
                    }

                    if (access.Group != null)
                    {
                        if (selectedEntities.Any(x =>
                                x.TypeOfEntity == EntityType.Group && x.EntityId == access.Group.Id))
                            continue;
                    
                        layerAccessesToRemove.Add(access);
                        accessIdsToClean.Add(access.Id);
                    }

                    if (access.User != null)
                    {
                        if (selectedEntities.Any(x =>
                                x.TypeOfEntity == EntityType.User && x.EntityId == access.User.Id))
                            continue;
                    
                        layerAccessesToRemove.Add(access);
                        accessIdsToClean.Add(access.Id);
                    }
                }
            }

            // Now we can clean them
            currentLayerAccesses.RemoveAll(x => accessIdsToClean.Contains(x.Id));
        }

        /// <summary>
        /// Returns an empty list for null or empty input. It tries JSON first. If JSON parsing
        /// throws, output is still the empty list and the legacy text format is parsed into it.
        /// </summary>
        public List<EntityDetails> ParseEntities(string input)
        {
            List<EntityDetails> output = new List<EntityDetails>();

            if (String.IsNullOrEmpty(input))
                return output;
            
            // New format will be using JSON
            try
            {
                output = (List<EntityDetails>)JsonConvert.DeserializeObject(input, typeof(List<EntityDetails>));
            }
            catch (Exception)
            {
                // Old format
                MatchCollection matches = Regex.Matches(input, @"([^\[]+)\[([^]]*)\]\s*[;]\s*");
                foreach (Match match in matches)
                {
                    EntityDetails entity = new EntityDetails();
                    // An empty or whitespace-only bracket marks a group; any text inside the
                    // bracket marks a user.
                    entity.TypeOfEntity = (match.Groups[2].Value.Trim() == "" ? EntityType.Group : EntityType.User);
                    entity.EntityName = (entity.TypeOfEntity == EntityType.User ? match.Groups[2].Value.Trim() : match.Groups[1].Value.Trim());
                    entity.ParentEntity = (entity.TypeOfEntity == EntityType.User ? new EntityDetails() { TypeOfEntity = EntityType.Group, EntityName = match.Groups[1].Value.Trim() } : null);
                    output.Add(entity);
                }
            }
            
            return output;
        }

        /// <summary>
        /// A null list becomes "[]". The indented JSON produced here is read back by the JSON
        /// branch of ParseEntities.
        /// </summary>
        public string StringifyEntities(List<EntityDetails> entities)
        {
            if (entities == null)
                return "[]";

            string output = JsonConvert.SerializeObject(entities, Formatting.Indented);
            return output;
        }

        /// <summary>
        /// Does nothing when either argument is null. Any exception inside, including a missing
        /// SourceGeoInformation or LatLonGeoInformation, is logged rather than thrown, and the item
        /// may then be partly updated.
        /// </summary>
        public void UpdateBoundingBox(SpatialItem spatialItem, LayerBlock layerBlock)
        {
            if (spatialItem == null || layerBlock == null)
                return;

            try
            {
                // The block's x1/y1 become the top-left corner and x2/y2 the bottom-right, in the
                // source projection.
                spatialItem.SourceGeoInformation.BoundingBox.TopLeftX = layerBlock.x1;
                spatialItem.SourceGeoInformation.BoundingBox.TopLeftY = layerBlock.y1;
                spatialItem.SourceGeoInformation.BoundingBox.BottomRightX = layerBlock.x2;
                spatialItem.SourceGeoInformation.BoundingBox.BottomRightY = layerBlock.y2;

                SpatialReference sr = SpatialReference.WGS84;
                long maxErrorX = 0;
                long maxErrorY = 0;
                // Reprojects the whole source box into WGS84 so the lat/lon box matches the new
                // block extent.
                var boundingBoxWgs84 = spatialItem.SourceGeoInformation.Projection.ReprojectTo(sr, spatialItem.SourceGeoInformation.BoundingBox, ref maxErrorX, ref maxErrorY);

                GeographicalInformation latLonGeoInformation = new GeographicalInformation();
                latLonGeoInformation.BoundingBox = boundingBoxWgs84;

                // Values are copied into the existing lat/lon box instead of replacing the box
                // object.
                spatialItem.LatLonGeoInformation.BoundingBox.TopLeftX = latLonGeoInformation.BoundingBox.TopLeftX;
                spatialItem.LatLonGeoInformation.BoundingBox.TopLeftY = latLonGeoInformation.BoundingBox.TopLeftY;
                spatialItem.LatLonGeoInformation.BoundingBox.BottomRightX = latLonGeoInformation.BoundingBox.BottomRightX;
                spatialItem.LatLonGeoInformation.BoundingBox.BottomRightY = latLonGeoInformation.BoundingBox.BottomRightY;

                // Persists only this one item once both boxes are set.
                UpdateLayers(new List<SpatialItem> { spatialItem }, false);
            }
            catch (Exception ex)
            {
                LanriDor.Logger.Error($"Failed to update bounding box for layer {spatialItem.CatalogIDDescription}", ex);
            }
        }

        #region Search

        /// <summary>
        /// Holds the parts of a parsed search term as plain strings: an SQL operator, an arithmetic
        /// operator, the column and the value.
        /// </summary>
        public class SearchStringParameters
        {
            public string SqlOperator { get; set; }
            public string ArithmeticOperator { get; set; }
            public string Column { get; set; }
            public string SearchValue { get; set; }
        }

        #endregion

        #region Additional Information Actions

        /// <summary>
        /// A static hook, so it is shared by all instances. It stays null until something assigns
        /// it, and invoking it while null throws NullReferenceException.
        /// </summary>
        public static Func<string, string> GetMptInfoFunc = null;
        #endregion

        #region Remove/Discard Layer

        /// <summary>
        /// A static hook shared like the others: it stays null until assigned, and callers must
        /// check it before invoking.
        /// </summary>
        public static Action<string> RemoveLayerAction = null;

        #endregion

        #region On Demand Formats
        

        /// <summary>
        /// Same pattern as the other static hooks: it is null by default and must be assigned
        /// before use.
        /// </summary>
        public static Func<string, string> GetTbpInfoFunc = null;
        #endregion
    }
}
