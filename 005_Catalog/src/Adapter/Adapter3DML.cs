/*
 * Reads 3DML mesh projects from a read-only database driver and exposes them as catalog layers. An
 * instance built from the driver alone lists the live projects as SpatialItems. Each item's
 * relative path, "3DMLProjectId=<id>", is the string the projectId constructor parses back to
 * select CurrentProject. All other instance methods read CurrentProject, so they need that second
 * constructor. They fetch meshes, mesh indexes and command data through the shared Repository or
 * driver. The static constructor puts the native library directory on PATH before any instance is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ThreeDML;
using ThreeDML.Db;
using System.Linq;
using Catalog.Model;
using IxvaTo.Common;
using System.Threading.Tasks;
using ThreeDML.Db.SFS;
using LanriDor.SFSDataAdapters;

namespace Catalog.Adapter
{
    public class Adapter3DML
    {
        private ThreeDML.Db.DbDriver DbDriver { get; set; }
        private Project3DML CurrentProject { get; set; }
        private Project3DMLRepository Repository { get; set; }

        /// <summary>
        /// Runs before any member of the class is used, so the PATH entry is in place before driver
        /// or repository work starts.
        /// </summary>
        static Adapter3DML()
        {
            NativeHelper.RegisterNativeDirectory();
        }

        public Adapter3DML(DbDriver driver)
        {
            DbDriver = driver;
            // Only read-only drivers are accepted; a writable one throws NotSupportedException,
            // which the static GetLayersList turns into an empty list.
            if (!DbDriver.ReadOnly)
            {
                throw new System.NotSupportedException();
            }

            Repository = new ThreeDML.Db.Project3DMLRepository(DbDriver);                          
        }

        public Adapter3DML(DbDriver driver, string projectId) : this(driver)
        {
        
            // Example: "3DMLProjectId=12" selects project 12, while "12", "Id=12" or
            // "3DMLProjectId=x" give -1 and throw; the id is not checked against the repository
            // before GetProject.
            var pid = Get3DMLProjectId(projectId);
            if (pid == -1)
            {
                throw new System.NotSupportedException();
            }

            CurrentProject = Repository.GetProject(pid);
        }

        public static DbDriver BuildDbDriver(string path)
        {
            // DbNoLock is read at call time, so it must be set before the driver is built to take
            // effect.
            return DbDriver.SQLite(path, readOnly: true, noLock: DbNoLock, 50);
        }

        public List<LayerAttribute> GetAttributes()
        {
            var result = new List<LayerAttribute>();
            // Produces one attribute per feature layer; the stored index can be mapped back to a
            // table with FeatureLayerIndexToTabeName.
            var fLayers = (new Project3DMLRepository(DbDriver)).GetProjectFeatureLayers(CurrentProject.Id);
            foreach (var featureLayer in fLayers)
            {
                var attr = new LayerAttribute(featureLayer.Name, LayerAttributeType.MeshFeatureLayer);
                attr.Properties[LayerAttributeProperties.Mesh_FeatureLayer_Index] = featureLayer.Index;
                result.Add(attr);
            }            
            return result;
        }

        public LayerBlock GetBoundingBox()
        {            
            // Corners are left, top, right, bottom, so y1 is the larger Z; the block is flagged
            // lat/lon whenever the projection is not planar.
            var bbox = new LayerBlock(CurrentProject.MinX, CurrentProject.MaxZ, CurrentProject.MaxX, CurrentProject.MinZ, CurrentProject.Projection.IsPlanar() == false);
            return bbox;
        }

        public LayerType GetLayerType()
        {
            return LayerType.Mesh;
        }

        public static List<SpatialItem> GetLayersList(DbDriver driver)
        {
            // Only NotSupportedException from a writable driver is caught here; any other
            // exception propagates.
            try
            {
                var adapter = new Adapter3DML(driver);
                return adapter.GetLayersList();
            }
            catch(NotSupportedException )
            {
            }

            return new List<SpatialItem>();
        }

        public List<Project3DML> GetProject3dmlList()
        {
            return Repository.GetProjects().ToList();
        }

        public List<SpatialItem> GetLayersList()
        {            
            var lst = new List<SpatialItem>();
            // If reading fails, a warning is logged and the items built so far are still returned.
            try
            {
                foreach (var p in Repository.GetProjects())
                {
                    if (p.State == Project3DMLState.Live)
                    {
                        // Uses the invariant culture so Get3DMLProjectId can parse the id; project
                        // 7 named "City" gives the path "3DMLProjectId=7" and the name
                        // "City;3DMLProjectId=7".
                        var relativePath = "3DMLProjectId=" + p.Id.ToString(CultureInfo.InvariantCulture);
                        var layerName = p.Name + ";" + relativePath;
                        var item = new SpatialItem();
                        item.RelativePath = relativePath;
                        item.Name = layerName;
                        item.Description = p.Description;
                        item.Type = SpatialItemType.Mesh3DML;

                        string fullWkt = p.WKTFull;
                        SpatialReference fullProjection = null;
                        // A missing or empty full WKT leaves ProjectionWKTFull null.
                        if (!string.IsNullOrEmpty(fullWkt))
                        {
                            fullProjection = new SpatialReference(fullWkt, true);
                        }

                        var sourceInformation = new GeographicalInformation();
                        // This box uses the Y extents with MaxY as the top edge, whereas
                        // GetBoundingBox uses Z.
                        var bbox = new Region(p.MinX, p.MaxY, p.MaxX, p.MinY);
                        sourceInformation.BoundingBox = bbox;
                        sourceInformation.ProjectionSource = SpatialReference.BuildSpatialReference(p.Projection.WKT, false);
                        sourceInformation.ProjectionWKTFull = fullProjection;

                        item.SourceGeoInformation = sourceInformation;

                        // supported reference system
                        item.SetSupportedSRS();

                        // geographical info in LatLon
                        var latLon = SpatialReference.WGS84;
                        // These exist only to fill the ref parameters of ReprojectTo and are not
                        // read afterwards.
                        long throwout1 = 0; long throwout2 = 0;
                    
                        item.LatLonGeoInformation = new GeographicalInformation();                    
                        item.LatLonGeoInformation.BoundingBox = item.SourceGeoInformation.ProjectionSource.ReprojectTo(latLon, item.SourceGeoInformation.BoundingBox, ref throwout1, ref throwout2);
                        item.LatLonGeoInformation.ProjectionSource = latLon;

                        lst.Add(item);
                    }
                }
            } 
            catch (Exception ex)
            {
                LanriDor.Logger.Warn("Failed to read projects list", ex);
            } 

            return lst;

        }

        public List<string> GetSupportedSRSList()
        {
            return new List<string> { CurrentProject.Projection.WKT };
        }

        public SerializableStringDictionary<object> GetLayerProperties()
        {
            // Keys are matched case-insensitively by SerializableStringDictionary; the Z range
            // entries take the project's MinY and MaxY.
            return new SerializableStringDictionary<object>()
            {
                {LayerProperties.Mesh_WorstResolution, CurrentProject.WorstResolution},
                {LayerProperties.Mesh_BestResolution, CurrentProject.BestResolution},
                {LayerProperties.Mesh_Version, CurrentProject.Version },
                {LayerProperties.Mesh_StartMeshIndexId, CurrentProject.StartMeshIndexId },
                {LayerProperties.Mesh_MinZ, CurrentProject.MinY },
                {LayerProperties.Mesh_MaxZ, CurrentProject.MaxY },
                {LayerProperties.Mesh_GUID, CurrentProject.Guid },
            };
        }

        public async Task<byte[]> GetMesh(long id)
        {
            return await Repository.GetMesh(CurrentProject, id);
        }

        public async Task<byte[]> GetMeshIndex(long id)
        {
            return await Repository.GetMeshIndex(CurrentProject, id);
        }

        public string FeatureLayerIndexToTabeName(int index)
        {
            // The layer list is queried again on each call; the first layer with a matching index
            // wins, and null means no layer has it.
            var layers = Repository.GetProjectFeatureLayers(CurrentProject.Id);
            var l = layers.FirstOrDefault(fl => fl.Index == index);
            if (l != null)
            {
                return l.TableName;
            }
            return null;
        }

        public Guid GetGuid()
        {
            return CurrentProject.Guid;
        }

        public Byte[] Extract3DMLData(string command, string param)
        {
            // A new handler wraps the same driver and project on each call, and its raw response
            // bytes are returned unchanged.
            var handler = new SFSDbCommandServerHandler(DbDriver, CurrentProject);
            var response = handler.GetServerResponse(command, param);
            return response;
        }

        public static bool DbNoLock { get; set; }

        #region static

        public static bool Is3DMLProjectId(string id)
        {
            return (Get3DMLProjectId(id) != -1);
        }

        private static long Get3DMLProjectId(string id)
        {
            // The split must yield exactly two parts, so a second '=' is rejected; -1 means "not a
            // project id", which also makes "3DMLProjectId=-1" invalid.
            var s = id.Split('=');
            if (s.Length == 2 && s[0] == "3DMLProjectId")
            {
                long v;
                if (long.TryParse(s[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                {
                    return v;
                }
            }
            return -1;
        }
        #endregion
    }
}
