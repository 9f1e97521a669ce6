/*
 * Serves spatial tables from a SQL Server database as feature layers, and hands off to an
 * Adapter3DML instead when a layer ID carries a 3dmlprojectid suffix. OpenConnection(layerInfo) is
 * the central step. On the SQL path it finds the geometry column, primary key, SRID and geometry
 * type, a starting bounding box and a feature count, then builds TableInformation and an MSSQL
 * dialect from them. All of these queries run one after another on the single shared Command,
 * clearing its parameters and setting its command type and timeout as they go. Most getters return
 * Adapter3DML's answers when it is set and the cached fields otherwise, so they only mean
 * something after a layer has been opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Data.Common;
using ThreeDML.Db;
using IxvaTo.Common.Localization;
using static IxvaTo.Common.Localization.Localization;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This adapter provides access to layers in MsSQL (FeatureLayers)
    /// </summary>
    [DataAdapter]
    [LocalizedName("MsSQL_Name")]
    public class SFSDataAdapterSql : SFSDataAdapterWFSDbBase, ILayerProvider, IDisposable,I3DMLDataProvider
    {
        /// <summary>
        /// Set to Polygon for two- and three-part IDs, then replaced by the first row's type when
        /// that row has a non-null SRID.
        /// </summary>
        private LayerType _geometryType ;
        /// <summary>
        /// Stays null until the first row yields an SRID; GetSupportedSRSList treats null, 0 and -1
        /// as unknown.
        /// </summary>
        private int? _srid;
        private long _featureCount;
        private LayerBlock _boundingBox;
        private string _geometryColumnName;
        private string _geometryColumnType;
        /// <summary>
        /// Filled lazily by GetAttributes; ResetProperties sets it back to null so the next layer's
        /// columns are queried again.
        /// </summary>
        private List<LayerAttribute> _attributeList;
        /// <summary>
        /// Non-null only after OpenConnection(layerInfo) accepts a 3DML project id; GetMesh,
        /// GetMeshIndex, FeatureLayerIndexToTabeName and Extract3DMLData call it without a null
        /// check.
        /// </summary>
        private Adapter3DML Adapter3DML { get; set; }
        /// <summary>
        /// When true, opening a layer skips reopening and the version check, and clears the
        /// previous layer's cached state instead.
        /// </summary>
        public bool ReuseConnection { get; set; }

        /// <summary>
        /// Initializes the connection string
        /// </summary>
        public SFSDataAdapterSql([LocalizedName("MsSQL_Server")] string server,
                [LocalizedName("MsSQL_User")] string user,
                [LocalizedName("MsSQL_Password")] string password,
                [LocalizedName("MsSQL_InitialCatalog")]  string initialCatalog) {

            // The two branches differ only in InitialCatalog; null arguments become empty strings
            // and the connect timeout reuses ScanningCommandTimeout.
            if (string.IsNullOrEmpty(initialCatalog)) {
                ConnectionString = new SqlConnectionStringBuilder { DataSource = server ?? string.Empty, PersistSecurityInfo = true, UserID = user ?? string.Empty, Password = password ?? string.Empty, ["Connection Timeout"] = ScanningCommandTimeout }.ConnectionString;
            }
            else {
                ConnectionString = new SqlConnectionStringBuilder { DataSource = server ?? string.Empty, PersistSecurityInfo = true, UserID = user ?? string.Empty, Password = password ?? string.Empty, InitialCatalog = initialCatalog, ["Connection Timeout"] = ScanningCommandTimeout }.ConnectionString;
            }
        }

        /// <summary>
        /// Opens and disposes a separate connection without touching the shared Command; any
        /// exception from Open yields false.
        /// </summary>
        public bool CheckConnection() {
            using (var conn = new SqlConnection(ConnectionString)) {
                try {
                    conn.Open();
                } catch (Exception) {
                    return false;
                }
            }
            return true;
        }

        protected override DbProviderFactory DbProviderFactory {
            get { return System.Data.SqlClient.SqlClientFactory.Instance; }
        }

        public override LayerBlock GetBoundingBox() {
            if (this.Adapter3DML != null) {
                return this.Adapter3DML.GetBoundingBox();
            }
            return _boundingBox;
        }

        public override LayerType GetLayerType() {
            if (this.Adapter3DML != null) {
                return this.Adapter3DML.GetLayerType();
            }
            return _geometryType;
        }

        public override List<string> GetSupportedSRSList(string defaultWKT) {

            if (this.Adapter3DML != null) {
                return this.Adapter3DML.GetSupportedSRSList();
            }

            // Example: _srid null with a WKT given returns the GDAL authority code for that WKT;
            // _srid 4326 skips to the next branch and returns "EPSG:4326"; an unknown SRID with no
            // WKT, or a negative one other than -1, ends at "EPSG:1".
            if ((this._srid is null or 0 or -1) && defaultWKT != null) {
                return new List<string>() { GdalLayer.GetProjecitonAuthorityNameAndCode(defaultWKT) };
            }

            if (_srid != null && _srid > 0) {
                var result = new List<string>();
                result.Add("EPSG:" + _srid.Value.ToString(CultureInfo.InvariantCulture));
                return result;
            }

            // return dummy EPSG value to get past some services (e.g. supply to GetCapabilities)
            return new List<string>() { "EPSG:1" };
        }

        public override void OpenConnection() {
            base.OpenConnection();

            // Check supported versions
            Command.CommandText = "SELECT SERVERPROPERTY('ProductVersion') AS ProductVersion";
            // Example: a version string of "15.0.2000.5" gives Major 15 and passes, while
            // "9.0.5000" throws NotSupportedException.
            Version connectionVersion = new Version(Command.ExecuteScalar().ToString());
            if (connectionVersion.Major < 10) {
                throw new NotSupportedException(L.@_("MsSQL_UnsupportedVersion"));
            }
        }

        public override List<LayerAttribute> GetAttributes() {
            if (this._attributeList is null) {
                if (this.Adapter3DML != null) {
                    this._attributeList = this.Adapter3DML.GetAttributes();
                } else {
                    var attributeList = new List<LayerAttribute>();

                    // Split is capped at three parts, so "db.dbo.Roads" yields catalog, schema and
                    // table, and any later dots stay in the table name; OpenConnection has already
                    // made two-part IDs three-part.
                    var ls = _layerInfo.ID.Split('.',3);


                    // The catalog can't be bound as a parameter, so it is bracket-escaped into the
                    // FROM clause, while schema and table are bound; spatial columns are excluded
                    // so only plain attributes are listed.
                    Command.CommandText =
                                $@"select COLUMN_NAME,DATA_TYPE,CHARACTER_MAXIMUM_LENGTH,NUMERIC_PRECISION,NUMERIC_SCALE 
                    from {EscapeDbName(ls[0])}.INFORMATION_SCHEMA.COLUMNS where TABLE_CATALOG = @catalog and TABLE_SCHEMA = @schema and TABLE_NAME = @table
                and DATA_TYPE <> 'geometry' and DATA_TYPE <> 'geography' ";
                    Command.Parameters.Clear();
                    this.AddParameter("@catalog", ls[0]);
                    this.AddParameter("@schema", ls[1]);
                    this.AddParameter("@table", ls[2]);


                    // execute query
                    using (var reader = Command.ExecuteReader()) {
                        // fill info
                        while (reader.Read()) {

                            var layerAttribute = new LayerAttribute();
                            layerAttribute.Name = reader.GetString(0);
                            layerAttribute.Type = DbType2AttributeType(reader.GetString(1));
                            attributeList.Add(layerAttribute);
                        }
                    }

                    this._attributeList = attributeList;
                }
            }
            return this._attributeList;
        }

        /// <summary>
        /// Matches SQL Server DATA_TYPE names exactly; any type not listed, such as nvarchar or
        /// uniqueidentifier, maps to String.
        /// </summary>
        private static LayerAttributeType DbType2AttributeType(string dbType) {
            switch (dbType) {
                case "date":
                case "time":
                case "datetime":
                case "datetime2":
                case "timestamp":
                case "smalldatetime":
                    return LayerAttributeType.Date;
                case "bigint":
                case "bit":
                case "int":
                case "tinyint":
                    return LayerAttributeType.Integer;
                case "real":
                case "decimal":
                case "numeric":
                case "float":
                case "money":
                case "smallmoney":
                    return LayerAttributeType.Double;
                default:
                    return LayerAttributeType.String;
            }
        }

        public override void OpenConnection(LayerInfo layerInfo) {


            // Matches ";3dmlprojectid=<digits>" case-insensitively; group 1 holds
            // "3dmlprojectid=42" without the semicolon, and on this path the base layer setup
            // below never runs.
            var match = Regex.Match(layerInfo.ID, "[;](3dmlprojectid[=][0-9]+)", RegexOptions.IgnoreCase);
            if (match.Success && Adapter3DML.Is3DMLProjectId(match.Groups[1].Value)) {
                Adapter3DML = new Adapter3DML(DbDriver.MsSql(ConnectionString, true),match.Groups[1].Value);
                return;
            }
            
            base.OpenConnection(layerInfo);
            // Without reuse, the parameterless OpenConnection opens the base connection and runs
            // the server version check.
            if (!ReuseConnection) {
                this.OpenConnection();
            } else {
                ResetProperties();

            }
            string tablePK = null; // Table primary key
            bool parseMode = false;

            // Get details
            var ls = _layerInfo.ID.Split('.', 3);
            // With the split capped at three, lengths are 1 to 3; two- and three-part IDs enter
            // parse mode, and "dbo.Roads" becomes "<current DB>.dbo.Roads" through DB_NAME().
            if (ls.Length == 2 || ls.Length == 3) {


                if (ls.Length == 2) {
                    Command.CommandText = "select DB_NAME()";
                    _layerInfo.ID = (string)Command.ExecuteScalar() + "." + _layerInfo.ID;
                }
                ls = _layerInfo.ID.Split('.', 3);

                // Parse mode
                parseMode = true;

                _geometryType = LayerType.Polygon;
            } else {
                // A one-part ID switches the session to that database by name.
                Command.CommandText = "use " + EscapeDbName(ls[0]);
                Command.ExecuteNonQuery();
            }
            // Identify the geometry column and its type
            Command.CommandText =
                    $@"select COLUMN_NAME,DATA_TYPE
                    from {EscapeDbName(ls[0])}.INFORMATION_SCHEMA.COLUMNS where TABLE_SCHEMA = @schema and TABLE_NAME = @table
                and (DATA_TYPE = 'geometry' or DATA_TYPE = 'geography') ";
            Command.Parameters.Clear();
            this.AddParameter("@schema", ls[1]);
            this.AddParameter("@table", ls[2]);
            using (var reader = Command.ExecuteReader()) {

                // Only the first geometry or geography column returned is taken.
                reader.Read();
                _geometryColumnName = reader.GetString(0);
                _geometryColumnType = reader.GetString(1);
            }

            // Get PK
            Command.Parameters.Clear();
            // sp_pkeys is called in the layer's own database; column index 3 is COLUMN_NAME, only
            // the first key row is read, and a table without a primary key leaves tablePK null.
            Command.CommandType = CommandType.StoredProcedure;
            Command.CommandText = EscapeDbName(ls[0]) + ".sys.sp_pkeys";
            this.AddParameter("@table_name", ls[2]);
            this.AddParameter("@table_owner", ls[1]);
            using (var reader = Command.ExecuteReader()) {
                if (reader.Read())
                    tablePK = reader.GetString(3);
            }
            // Restores text mode and the scanning timeout after the stored procedure call so the
            // later queries run as plain SQL.
            Command.CommandTimeout = ScanningCommandTimeout;
            Command.CommandType = CommandType.Text;

            Command.Parameters.Clear();
            // Get geometry spatial reference identifier

            Command.CommandText = "SELECT top 1 " + _geometryColumnName + ".STSrid, "
                    + _geometryColumnName + ".STGeometryType() from " + EscapeDbName(_layerInfo.ID);
            using (DbDataReader reader = Command.ExecuteReader()) {
                // An empty table or a NULL first geometry leaves _srid null and keeps the type set
                // earlier.
                if (reader.Read() && !reader.IsDBNull(0)) {
                    _srid = (int)reader.GetValue(0);
                    _geometryType = GetGeometryType(reader.GetValue(1).ToString());
                }
            }
            // In parse mode, SRID 4326 or 0 gets the world extent (-180..180, -90..90) with the
            // final flag true, and any other SRID gets a ±99999999 extent; outside parse mode a
            // zero box is used.
            if (parseMode) {
                if (_srid == 4326 || _srid == 0) {
                    _boundingBox = new LayerBlock(-180, 90, 180, -90,true);
                } else {
                    _boundingBox = new LayerBlock(-99999999, 99999999, 99999999, -99999999, false);
                }
            } else {
                if (_srid == 4326) {
                    _boundingBox = new LayerBlock(0, 0, 0, 0,true);
                } else {
                    _boundingBox = new LayerBlock(0, 0, 0, 0);
                }
            }

            // Get feature count
            _featureCount = CalcFeatureCount();

            this.WFSTranslator.Init(_layerInfo.Name, _geometryType);
            // An unknown SRID is passed as 0; the dialect is built last because it takes the
            // finished TInfo.
            TInfo = new TableInformation(_layerInfo.ID, tablePK, typeof(int), _geometryColumnName, _srid == null ? 0 : _srid);

            this.Dialect = new Dialects.MSSQLDialect(TInfo);
        }

        /// <summary>
        /// First sums the row counts of the heap (index_id 0) or clustered index (index_id 1) from
        /// partition stats under a 10-second timeout, and on failure falls back to COUNT(*). A
        /// DBNull result gives an empty string, so Parse throws, retval becomes -1 and the fallback
        /// runs; a failing fallback yields 0, and the scanning timeout is restored either way.
        /// </summary>
        private long CalcFeatureCount() {
            long retval = 0;
            Command.CommandTimeout = 10;
            string commandText = "SELECT SUM (row_count)\r\nFROM sys.dm_db_partition_stats\r\nWHERE object_id = OBJECT_ID(@objectName)\r\nAND(index_id = 0 or index_id = 1); ";
            Command.CommandType = CommandType.Text;
            Command.Parameters.Clear();
            Command.CommandText = commandText;
            // OBJECT_ID receives the escaped name, e.g. "[db].[dbo].[Roads]".
            this.AddParameter("@objectName", EscapeDbName(_layerInfo.ID));

            try {
                var o = Command.ExecuteScalar();
                retval = o is not null ? System.Int64.Parse(o.ToString(), CultureInfo.InvariantCulture) : 0;

            } catch {
                retval = -1;
            }

            if (retval == -1) {
                try {
                    commandText = "SELECT COUNT(*) FROM {0}";
                    Command.CommandType = CommandType.Text;
                    Command.Parameters.Clear();
                    Command.CommandText = string.Format(commandText, EscapeDbName(_layerInfo.ID));
                    var o = Command.ExecuteScalar();
                    retval = o is not null ? System.Int64.Parse(o.ToString(), CultureInfo.InvariantCulture) : 0;

                } catch {
                    retval = 0;
                }


            }
            Command.CommandTimeout = ScanningCommandTimeout;
            return retval;
        }

        /// <summary>
        /// Clears state derived from a previously opened layer so getters don't return it for the
        /// next one; nulling Adapter3DML sends the getters back to the SQL path.
        /// </summary>
        private void ResetProperties() {
            _geometryType = LayerType.Unknown;
            _geometryColumnName = null;
            _srid = null;
            _featureCount = 0;
            _boundingBox = null;
            _attributeList = null;
            Adapter3DML = null;
        }


        public override long GetFeatureCount() {
            return _featureCount;
        }

        public string GetGeomColumn() {
            return _geometryColumnName;
        }

        /// <summary>
        /// Acquire list of source layers within database
        /// </summary>
        /// <returns></returns>
        public override List<LayerInfo> GetLayersList() {
            // Queries INFORMATION_SCHEMA of the connection's current database and adds one entry
            // per spatial column, so a table with two such columns is listed twice; the three-part
            // ID matches what OpenConnection(layerInfo) expects.
            List<LayerInfo> sourceLayers = new List<LayerInfo>();
            Command.CommandText = @"select TABLE_CATALOG + '.' + TABLE_SCHEMA + '.' + TABLE_NAME as TableId,TABLE_NAME as TableName  from INFORMATION_SCHEMA.COLUMNS
                where DATA_TYPE = 'geometry' or DATA_TYPE = 'geography'";
            Command.Parameters.Clear();
            using (var reader = Command.ExecuteReader()) {
                while (reader.Read()) {
                    LayerInfo l = new LayerInfo();
                    l.ID = reader.GetValue(0).ToString();
                    l.Name = reader.GetValue(1).ToString();
                    sourceLayers.Add(l);
                }
            }

            return sourceLayers;
        }

        protected override SFSDataItem SFSDataItemCreator(DbDataReader reader) {
            return new SFSDataItemSQL(reader);
        }

        /// <summary>
        /// Get the layer type of a given spatial type name
        /// </summary>
        /// <param name="geometryType"></param>
        /// <returns></returns>                                         
        private LayerType GetGeometryType(string geometryType) {
            // Matches the OGC names from STGeometryType() case-sensitively; other names such as
            // "CircularString" give Unknown.
            switch (geometryType) {
                case "Point":
                    return LayerType.Point;
                case "Polygon":
                    return LayerType.Polygon;
                case "LineString":
                    return LayerType.Line;
                case "GeometryCollection":
                    return LayerType.Collection;
                case "MultiPoint":
                    return LayerType.Multipoint;
                case "MultiLineString":
                    return LayerType.Multiline;
                case "MultiPolygon":
                    return LayerType.Multipolygon;
            }
            return LayerType.Unknown;

        }
        public override SerializableStringDictionary<object> GetLayerProperties() {
            if(this.Adapter3DML != null) {
                return this.Adapter3DML.GetLayerProperties();
            }
            return base.GetLayerProperties();
        }

        public override Guid GetGuid() {
            if (this.Adapter3DML != null) {
                return this.Adapter3DML.GetGuid();
            }
            return base.GetGuid();
        }

        /// <summary>
        /// Splits on every dot and brackets each part, doubling closing brackets: "db.dbo.My]Tab"
        /// becomes "[db].[dbo].[My]]Tab]".
        /// </summary>
        public string EscapeDbName(string dbName) {
            return String.Join(".", dbName.Split('.').Select((p) => {
                return "[" + p.Replace("]", "]]") + "]";
            }));
        }

        /// <summary>
        /// Valid only after a 3DML layer has been opened, since it calls Adapter3DML directly.
        /// </summary>
        public async Task<byte[]> GetMesh(long id) {
            return await this.Adapter3DML.GetMesh(id);
        }

        public async Task<byte[]> GetMeshIndex(long id) {
            return await this.Adapter3DML.GetMeshIndex(id);
        }

        public string FeatureLayerIndexToTabeName(int index) {
            // The table name from Adapter3DML is always qualified with the dbo schema.
            return "dbo." + this.Adapter3DML.FeatureLayerIndexToTabeName(index);
        }


        public byte[] Extract3DMLData(string command, string param) {
            return this.Adapter3DML.Extract3DMLData(command, param);
        }

        /// <summary>
        /// Holds "geometry" or "geography", as read from INFORMATION_SCHEMA when the layer was
        /// opened.
        /// </summary>
        public override string GeometryColumnType {
            get {
                return this._geometryColumnType;
            }
        }
    }
}
