/*
 * Serves 3D mesh layers stored in .3dml files under a folder, either as plain feature tables or as
 * mesh projects. GetLayersList scans the folder and builds one layer ID per file.
 * OpenConnection(LayerInfo) parses that ID and then does one of two things: it opens a single
 * table through SQLite and GdalLayer, or it takes an Adapter3DML from a static pool shared by all
 * instances. Most getters prefer GdalLayer when it is set and otherwise fall back to Adapter3DML,
 * so one of the two must be open before they are called.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using LanriDor.SFSDataAdapters.Dialects;
using IxvaTo.Common;
using ThreeDML.Db;
using IxvaTo.Common.Localization;
using ThreeDML;

namespace LanriDor.SFSDataAdapters
{
    [DataAdapter]
    [LocalizedName("Mesh_Name")]
    public class SFSDataAdapter3DMLFolder : SFSDataAdapterWFSDbBase, ILayerProvider, I3DMLDataProvider
    {
        /// <summary>
        /// Pool of open Adapter3DML objects, keyed by the lowercased layer ID plus name and shared
        /// across instances. Writers never edit the dictionary in place: they copy it, change the
        /// copy and swap the reference under the lock, so lookups read it without locking.
        /// </summary>
        private static Dictionary<string, Adapter3DML> Adapter3DMLPool = new Dictionary<string, Adapter3DML>();
        private static object o_Adapter3DMLPoolLocker = new object();

        /// <summary>
        /// Static caches filled by GetMesh and GetMeshIndex when No3DMLRead is set. Once filled,
        /// each is returned to every instance for every id.
        /// </summary>
        private static byte[] m_GetMeshResponse = null;
        private static byte[] m_MeshIndexResponse = null;

        private string FolderPath { get; set; }

        private GdalLayer GdalLayer { get; set; }

        private Adapter3DML Adapter3DML { get; set; }

        static SFSDataAdapter3DMLFolder()
        {
            // Runs once before the first instance is created, so the native libraries are
            // registered before GdalLayer or SQLite are used.
            NativeHelper.RegisterNativeDirectory();
        }

        public SFSDataAdapter3DMLFolder([LocalizedName("Mesh_Path")]string path)
        {
            FolderPath = path;
            // In-memory SQLite placeholder; OpenConnection(LayerInfo) replaces it with the file's
            // connection string when a single table is opened.
            ConnectionString = "Data Source=:memory:";
        }

        public override LayerBlock GetBoundingBox()
        {
            if (GdalLayer != null)
            {
                return GdalLayer.GetBoundingBox();
            }

            return Adapter3DML.GetBoundingBox();
        }

        public override LayerBlock GetLatLonBoundingBox()
        {
            return null;
        }

        public override LayerType GetLayerType()
        {
            if (GdalLayer != null)
            {
                return GdalLayer.GetLayerType();
            }

            return Adapter3DML.GetLayerType();
        }

        public override List<LayerAttribute> GetAttributes()
        {
            if (GdalLayer != null)
            {
                return GdalLayer.GetAttributes();
            }
            return Adapter3DML.GetAttributes();
        }

        public override void OpenConnection()
        {
            base.OpenConnection();

            // Checked after the base connection opens; the error message names the missing path.
            if (!Directory.Exists(FolderPath))
            {
                throw new DirectoryNotFoundException(string.Format(CultureInfo.CurrentCulture, Localization.L._("FolderBase_DirectoryDoesNotExists"), FolderPath));
            }
        }

        public override void OpenConnection(LayerInfo layerInfo)
        {
            // Splits on both ';' and '=', so "Path=sub\a.3dml;X=Y" becomes
            // ["Path","sub\a.3dml","X","Y"]. An ID with neither separator yields one part and is
            // handled as a file name in the else branch.
            var parts = layerInfo.ID.Split(new []{';', '='});
            if (parts.Length > 1)
            {
                // parts[1] is normally the relative file path, but if parts[0] itself names an
                // existing file under the folder, that file is used instead.
                var p = Path.Combine(FolderPath, parts[1]);
                if (File.Exists(Path.Combine(FolderPath, parts[0])))
                {
                    p = Path.Combine(FolderPath, parts[0]);
                }

                DbDriver driver = Adapter3DML.BuildDbDriver(p);

                // Three or six parts mean a single table, named by the last part. Any other count
                // of two or more opens the file as a mesh project; with four parts, parts[2] and
                // parts[3] are rejoined as "X=Y" for the Adapter3DML.
                if (parts.Length == 6 || parts.Length == 3)
                {
                    var tableName = parts.Length == 6 ? parts[5] : parts[2];

                    ConnectionString = driver.ConnectionString;
                    if (layerInfo != null && layerInfo.Name != null && layerInfo.Name.ToLower().StartsWith("meshfl_"))
                    {
                        // The name prefix check ignores case. Removing the exact text
                        // "Pooling=True;" keeps these connections unpooled, but does nothing if
                        // the driver string spells it differently.
                        ConnectionString = ConnectionString.Replace("Pooling=True;", "");
                    }

                    // The base is opened with the table name as ID, and OpenConnection()
                    // afterwards only checks that the folder exists.
                    base.OpenConnection(new LayerInfo(tableName, layerInfo.Name));
                    OpenConnection();

                    // A non-null GdalLayer is what switches the getters below to table mode.
                    GdalLayer = new GdalLayer("SQLite", p, tableName, false);

                    TInfo =
                        new TableInformation(string.Format(CultureInfo.InvariantCulture, "{0}", _layerInfo.ID),
                                             ThreeDML.Feature.FID_COLUMN,
                                             typeof(long),
                                             ThreeDML.Feature.GEOMETRY_COLUMN,
                                             null);

                    Dialect = new SQLiteDialect(TInfo);
                    WFSTranslator.Init(_layerInfo.Name, GdalLayer.GetLayerType());
                }
                else
                {
                    var key = BuildAdapterKey(layerInfo.ID, layerInfo.Name);
                    // RefreshAdapterIfExists, which GetLayerInfo sets, drops any pooled adapter
                    // for this key so a fresh one is built from the file; otherwise a pooled
                    // adapter is reused when present.
                    if (layerInfo.RefreshAdapterIfExists)
                    {
                        RemoveAdapter3DML(key);
                    }
                    else
                    {
                        Adapter3DML = GetAdapter3DML(key);
                    }
                
                    if (Adapter3DML == null)
                    {
                        Adapter3DML = new Adapter3DML(driver, parts[2] + "=" + parts[3]);
                        AddAdapter3DML(key, Adapter3DML);
                    }
                }
            }
            else
            {

                var key = BuildAdapterKey(layerInfo.ID, layerInfo.Name);

                if (layerInfo.RefreshAdapterIfExists)
                {
                    RemoveAdapter3DML(key);
                }
                else
                {
                    Adapter3DML = GetAdapter3DML(key);
                }

                if (Adapter3DML == null)
                {
                    // One-part ID: the whole ID is the file name relative to FolderPath, and the
                    // adapter gets no project selector.
                    DbDriver driver = Adapter3DML.BuildDbDriver(Path.Combine(FolderPath, parts[0]));
                    Adapter3DML = new Adapter3DML(driver, (string)null);
                    AddAdapter3DML(key, Adapter3DML);
                }
            }
        }

        private string BuildAdapterKey(string s1, string s2)
        {
            // Example: ID "Path=a.3dml;X=Y" and name "Mesh" give the key "path=a.3dml;x=ymesh"; a
            // null argument formats as empty text.
            return string.Format("{0}{1}", s1, s2).ToLower();
        }

        private Adapter3DML GetAdapter3DML(string key)
        {
            // Reads the current dictionary without a lock, relying on writers only ever swapping
            // in a new instance.
            if (key == null || Adapter3DMLPool.ContainsKey(key) == false)
            {
                return null;
            }

            return Adapter3DMLPool[key];
        }

        private void AddAdapter3DML(string key, Adapter3DML adapter3DML)
        {
            // Unlocked quick check, repeated inside the lock because another thread may add the
            // key in between; the first adapter added for a key is the one kept.
            if (adapter3DML == null || key == null || Adapter3DMLPool.ContainsKey(key))
            {
                return;
            }

            lock (o_Adapter3DMLPoolLocker)
            {
                if (Adapter3DMLPool.ContainsKey(key))
                {
                    return;
                }
                Adapter3DMLPool = new Dictionary<string, Adapter3DML>(Adapter3DMLPool) { { key, adapter3DML } };
            }
        }

        private void RemoveAdapter3DML(string key)
        {
            if (key == null || Adapter3DMLPool.ContainsKey(key) == false)
            {
                return;
            }

            lock (o_Adapter3DMLPoolLocker)
            {
                var dict = new Dictionary<string, Adapter3DML>(Adapter3DMLPool);
                if (dict.ContainsKey(key) == false)
                {
                    return;
                }
                dict.Remove(key);
                Adapter3DMLPool = dict;
            }
        }

        public override void CloseConnection()
        {
            base.CloseConnection();

            if (GdalLayer != null)
            {
                GdalLayer.Dispose();
            }

            // Clearing the field makes the getters fall back to Adapter3DML.
            GdalLayer = null;
        }

        public override List<LayerInfo> GetLayersList()
        {
            var result = new List<LayerInfo>();

            // The trailing separator makes the Replace in GetLayerInfo yield a relative path with
            // no leading separator. For example, folder "C:\data" becomes "C:\data\", so
            // "C:\data\a\b.3dml" becomes "a\b.3dml".
            if (FolderPath.EndsWith("" + Path.DirectorySeparatorChar) == false)
            {
                FolderPath += Path.DirectorySeparatorChar;
            }

            var filenames = Directory.GetFiles(FolderPath, "*.3dml", SearchOption.AllDirectories);
            foreach (var filePath in filenames)
            {
                var layerInfo = GetLayerInfo(filePath);
                if (layerInfo != null)
                {
                    result.Add(layerInfo);
                }
            }

            return result;
        }

        public LayerInfo GetLayerInfo(string fullPath)
        {
            try
            {
                var adapter = new Adapter3DML(Adapter3DML.BuildDbDriver(fullPath));
                // Only the first layer the file reports is used, because the loop returns on its
                // first pass. A file with no layers gives null, and so does one that fails to
                // open, after the failure is logged.
                var parts = adapter.GetLayersList();

                foreach (var layerInfo in parts)
                {
                    var layerName = Path.GetFileNameWithoutExtension(fullPath);
                    // The key is "Path=<relative path>;" followed by the inner layer ID, which is
                    // the form OpenConnection(LayerInfo) parses.
                    var layerKey = "Path=" + fullPath.Replace(FolderPath, string.Empty) + ";" + layerInfo.ID;

                    return new LayerInfo() {ID = layerKey, Name = layerName, RefreshAdapterIfExists = true};
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error opening file " + fullPath, ex);
            }

            return null;
        }

        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            return true;
        }

        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            List<string> result = null;

            if (GdalLayer != null)
            {
                result = GdalLayer.GetSupportedSRSList(null);
            }
            else
            {
                result = Adapter3DML.GetSupportedSRSList();
            }

            // A missing or empty list is replaced by a one-item list, so callers always get at
            // least one entry.
            if (result == null || result.Count == 0)
            {
                return new List<string>() { "EPSG:1" };
            }

            return result;
        }

        public override string GetWellKnowText()
        {
            if (GdalLayer != null)
            {
                return GdalLayer.GetWellKnowText();
            }

            return Adapter3DML.GetWellKnowText();
        }

        public override string GetWKTFull()
        {
            if (GdalLayer != null)
            {
                // In table mode the base class supplies the WKT and properties; otherwise the mesh
                // adapter does.
                return base.GetWKTFull();
            }

            return Adapter3DML.GetWKTFull();
        }

        public override SerializableStringDictionary<object> GetLayerProperties()
        {
            if (GdalLayer != null)
            {
                return base.GetLayerProperties();
            }
            return Adapter3DML.GetLayerProperties();
        }

        protected override SFSDataItem SFSDataItemCreator(DbDataReader reader)
        {
            return new SFSDataItemSQLite(reader);
        }

        protected override DbProviderFactory DbProviderFactory
        {
            get { return SQLiteFactory.Instance; }
        }

        public override Guid GetGuid()
        {
            if (Adapter3DML != null)
            {
                return Adapter3DML.GetGuid();
            }

            return base.GetGuid();
        }

        public async Task<byte[]> GetMesh(long id)
        {
            if (Adapter3DML.No3DMLRead)
            {
                // While No3DMLRead is set, the first result is kept in a static field and returned
                // on every later call, regardless of id or instance.
                if(m_GetMeshResponse == null)
                    m_GetMeshResponse = await Adapter3DML.GetMesh(id);
                return m_GetMeshResponse;
            }

            return await Adapter3DML.GetMesh(id);
        }

        public async Task<byte[]> GetMeshIndex(long id)
        {
            if (Adapter3DML.No3DMLRead)
            {
                if(m_MeshIndexResponse == null)
                    m_MeshIndexResponse = await Adapter3DML.GetMeshIndex(id);
                return m_MeshIndexResponse;
            }

            return await Adapter3DML.GetMeshIndex(id);
        }

        public string FeatureLayerIndexToTabeName(int index)
        {
            return Adapter3DML.FeatureLayerIndexToTabeName(index);
        }

        public byte[] Extract3DMLData(string command, string param)
        {
            return Adapter3DML.Extract3DMLData(command, param);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Only the table layer is released here. Pooled Adapter3DML objects are not disposed
            // and stay in the static pool.
            if (disposing && GdalLayer != null)
            {
                GdalLayer.Dispose();
            }
        }
    }
}
