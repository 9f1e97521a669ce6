namespace LanriDor.SFSDataAdapters
{
    using System.Collections.Generic;
    using System.Data;
    using IxvaTo.Common;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Globalization;
    using ThreeDML.Db;
    using UIBase;
    using global::ThreeDML;
    using global::ThreeDML.Db.SFS;

    using static LanriDor.Logger;

/// <summary>
/// Adapter for reading 3DML projects.
/// </summary>
public class Adapter3DML
{
    /// <summary>
    /// Initializes static members of the <see cref="Adapter3DML"/> class.
    /// Registers SQLite native assemblies.
    /// </summary>
    static Adapter3DML()
    {
        // A static constructor runs before any member of the type is used, so BuildDbDriver and
        // both constructors see the native directory already registered.
        NativeHelper.RegisterNativeDirectory();
    }

    private DbDriver DbDriver { get; set; }

    private Project3DML CurrentProject { get; set; }

    private Project3DMLRepository Repository { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether query in no locked mode for SQLite.
    /// </summary>
    public static bool DbNoLock { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether no mesh read for SQLite.
    /// </summary>
    public static bool No3DMLRead { get; set; }

    /// <summary>
    /// Prepare layer before issuing queries to underlying driver.
    /// </summary>
    /// <param name="driver">Instance of database driver.</param>
    public Adapter3DML(DbDriver driver)
    {
        this.DbDriver = driver;

        // Use only read-only mode.
        if (this.DbDriver.ReadOnly == false)
        {
            // Drivers that are not read-only are rejected with NotSupportedException; the static
            // GetLayersList turns exactly this exception into an empty list.
            throw new NotSupportedException();
        }

        // Initialize 3DML repository.
        this.Repository = new Project3DMLRepository(this.DbDriver);
    }

    /// <summary>
    /// Prepare single project in layer.
    /// </summary>
    /// <param name="driver">Instance of database driver.</param>
    /// <param name="projectId">Valid project identifier.</param>
    public Adapter3DML(DbDriver driver, string projectId)
        : this(driver)
    {
        // long.MinValue stays when project 1 is absent; only -1 raises the exception below.
        long lProjectId = long.MinValue;
        if (projectId == null) 
        {
            // A null id selects the project with id 1.
            Project3DML rootProject = Repository.GetProject(1);
            if (rootProject != null)
            {
                lProjectId = rootProject.Id;
                if (lProjectId != -1)
                {
                    CurrentProject = rootProject;
                }
            }
        }
        else 
        {
            lProjectId = Get3DMLProjectId(projectId);
            if (lProjectId != -1)
            {
                CurrentProject = Repository.GetProject(lProjectId);
            }
        }
        // Only -1 fails here, which is what Get3DMLProjectId returns for an id it cannot parse.
        if (lProjectId == -1)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Builds database driver based on physical path.</summary>
    /// <param name="path">Database driver parameters.</param>
    /// <returns>Instance of database driver.</returns>
    public static DbDriver BuildDbDriver(string path)
    {
        // DbNoLock is read when the driver is built, so changing it affects only drivers built
        // afterwards.
        return DbDriver.SQLite(path, true, DbNoLock, 50);
    }

    /// <summary>
    /// Implements GetAttributes method of IDataAdapter.
    /// Returns layer attributes from the layer.
    /// </summary>
    /// <returns>A <see cref="List"/> of layer attributes
    /// contained in the layer.</returns>
    public List<LayerAttribute> GetAttributes()
    {
        List<LayerAttribute> attributes = new List<LayerAttribute>();

        Project3DMLRepository layersList = new Project3DMLRepository(this.DbDriver);

        // Requires CurrentProject; the single-argument constructor leaves it null.
        IList<Project3DMLFeatureLayer> featureLayers =
            layersList.GetProjectFeatureLayers(this.CurrentProject.Id);

        foreach (Project3DMLFeatureLayer featureLayer in featureLayers)
        {
            // Create layer attribute record.
            LayerAttribute layerAttribute =
                new LayerAttribute(featureLayer.Name, LayerAttributeType.MeshFeatureLayer);

            // The index is what FeatureLayerIndexToTabeName maps back to a table name.
            layerAttribute.Properties[LayerAttributeProperties.Mesh_FeatureLayer_Index] =
                featureLayer.Index;

            attributes.Add(layerAttribute);
        }

        return attributes;
    }

    /// <summary>
    /// Implements GetBoundingBox method of IDataAdapter.
    /// Reads bounding box of the layer.
    /// </summary>
    /// <returns>Bounding box of the layer.</returns>
    public LayerBlock GetBoundingBox()
    {
        // Project X and Z form the ground plane: x1 = MinX, top y1 = MaxZ, x2 = MaxX, bottom y2 =
        // MinZ. The last flag is true for non-planar projections.
        return new LayerBlock(
            this.CurrentProject.MinX,
            this.CurrentProject.MaxZ,
            this.CurrentProject.MaxX,
            this.CurrentProject.MinZ,
            !this.CurrentProject.Projection.IsPlanar());
    }

    /// <summary>
    /// Implements GetLayerType method of IDataAdapter.
    /// Returns type of the layer.
    /// </summary>
    /// <returns>Type of the layer.</returns>
    public LayerType GetLayerType()
    {
        return LayerType.Mesh;
    }

    /// <summary>
    /// Reads list of layers inside driver db.
    /// </summary>
    /// <param name="driver">Instance of database driver.</param>
    /// <returns>List with name and ID of the layer.</returns>
    public static List<LayerInfo> GetLayersList(DbDriver driver)
    {
        try
        {
            // Other exceptions from the constructor are not caught.
            var adapter = new Adapter3DML(driver);
            return adapter.GetLayersList();
        }
        catch (NotSupportedException)
        {
            return new List<LayerInfo>();
        }
    }

    /// <summary>
    /// Retrieves a list of layer names and IDs.
    /// </summary>
    /// <returns>List with name and ID of the layer.</returns>
    public List<LayerInfo> GetLayersList()
    {
        List<LayerInfo> layerInfoList = new List<LayerInfo>();
        try
        {
            // On any failure a warning is logged and the projects gathered so far are returned.
            IEnumerable<Project3DML> projects = this.Repository.GetProjects();
            foreach (Project3DML project in projects)
            {
                {
                    // Only projects in the Ready state are listed.
                    if (project.State == Project3DMLState.Ready)
                    {
                        string name = project.Name;
                        // Invariant culture keeps the id in the form Get3DMLProjectId parses, e.g.
                        // "3DMLProjectId=7".
                        string id = "3DMLProjectId=" + project.Id.ToString(CultureInfo.InvariantCulture);

                        layerInfoList.Add(
                            new LayerInfo()
                            {
                                Name = name,
                                ID = id,
                            });
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            Logger.Warn("Failed to read projects list", e);
        }

        return layerInfoList;
    }

    /// <summary>Returns authority and code of the supported SRS.</summary>
    /// <returns>Authority and code of the supported SRS.</returns>
    public List<string> GetSupportedSRSList()
    {
        // Unlike GetWellKnowText, this requires both CurrentProject and its Projection.
        return new List<string>()
            {
                GdalLayer.GetProjecitonAuthorityNameAndCode(CurrentProject.Projection.WKT),
            };
    }

    /// <summary>Returns layer WKT.</summary>
    /// <returns>WKT is Well Known Text is a format for representing map projection in text format.</returns>
    public string GetWellKnowText()
    {
        if (CurrentProject == null || CurrentProject.Projection == null)
            return null;
        return CurrentProject.Projection.WKT;
    }

    /// <summary>Returns layer full WKT string, including LOCAL_CS definition if any</summary>
    /// <returns>WKT is Well Known Text is a format for representing map projection in text format.</returns>
    public string GetWKTFull()
    {
        if (CurrentProject == null)
            return null;
        return CurrentProject.WKTFull;
    }

    /// <summary>Reads all layer properties.</summary>
    /// <returns>Layer properties dictionary.</returns>
    public SerializableStringDictionary<object> GetLayerProperties()
    {
        // The project's Y axis, the one not in the bounding box, is exposed as the layer's Z
        // range.
        return new SerializableStringDictionary<object>()
        {
            { LayerProperties.Mesh_WorstResolution, CurrentProject.WorstResolution },
            { LayerProperties.Mesh_BestResolution, CurrentProject.BestResolution },
            { LayerProperties.Mesh_Version, CurrentProject.Version },
            { LayerProperties.Mesh_StartMeshIndexId, CurrentProject.StartMeshIndexId },
            { LayerProperties.Mesh_MinZ, CurrentProject.MinY },
            { LayerProperties.Mesh_MaxZ, CurrentProject.MaxY },
            { LayerProperties.Mesh_GUID, CurrentProject.Guid },
        };
    }

    /// <summary>Reads mesh content from internal storage.</summary>
    /// <param name="id">Mesh identifier.</param>
    /// <returns>Mesh gzip compressed content.</returns>
    public async Task<byte[]> GetMesh(long id)
    {
        return await this.Repository.GetMesh(CurrentProject, id);
    }

    /// <summary>Reads mesh index content from internal storage.</summary>
    /// <param name="id">Mesh index identifier.</param>
    /// <returns>Mesh index content.</returns>
    public async Task<byte[]> GetMeshIndex(long id)
    {
        return await this.Repository.GetMeshIndex(CurrentProject, id);
    }

    /// <summary>This method convert feature layer index to the feature layer name in database table.</summary>
    /// <param name="index">Feature layer index.</param>
    /// <returns>Layer name.</returns>
    public string FeatureLayerIndexToTabeName(int index)
    {
        Project3DMLFeatureLayer featureLayer =
            this.Repository.GetProjectFeatureLayers(this.CurrentProject.Id).FirstOrDefault(fl => fl.Index == index);
        if (featureLayer != null)
        {
            return featureLayer.TableName;
        }

        return null;
    }

    /// <summary>
    /// Returns the GUID of current project file
    /// </summary>
    /// <returns>Guid</returns>
    public Guid GetGuid()
    {
        return  CurrentProject.Guid;
    }

    /// <summary>Returns binary response from the 3DML server that can be consumed by the Skyline module.</summary>
    /// <param name="command">The same command that can be consumed by 3dmlserver.exe.</param>
    /// <param name="param">The same param that can be consumed by 3dmlserver.exe.</param>
    /// <returns>Binary response of the 3DML server similar to the output generated by the 3dmlserver.exe.</returns>
    public byte[] Extract3DMLData(string command, string param)
    {
        // The handler uses this adapter's driver and current project.
        SFSDbCommandServerHandler commandServerHandler = new (this.DbDriver, this.CurrentProject);
        return commandServerHandler.GetServerResponse(command, param);
    }

    /// <summary>Determines wherever ID is 3DML project ID.</summary>
    /// <param name="id">Possible ID of the 3DML project.</param>
    /// <returns>True - valid 3DML project ID.</returns>
    public static bool Is3DMLProjectId(string id)
    {
        // id must not be null: Get3DMLProjectId calls Split on it.
        return !(Get3DMLProjectId(id) == -1);
    }

    /// <summary>Determines project ID given text ID format.</summary>
    /// <param name="id">Possible ID of the 3DML project.</param>
    /// <returns>Not -1 - project ID in database. Otherwise - invalid project ID.</returns>
    private static long Get3DMLProjectId(string id)
    {
        // Splitting on ';' as well ignores trailing parameters: "3DMLProjectId=12;x=1" gives 12.
        // The key match is case-sensitive. A non-numeric or out-of-range value, or a literal -1,
        // gives -1.
        var parameters = id.Split(new char[] {'=', ';'});
        long projectId;
        if (parameters.Length > 1 && parameters[0] == "3DMLProjectId" &&
            long.TryParse(
                parameters[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out projectId))
        {
            return projectId;
        }

        return -1;
    }
}
}
