/*
 * Exposes Oracle Spatial tables, and 3DML projects stored in Oracle, as layers. GetLayersList
 * reads layer IDs of the form OWNER.TABLE from all_sdo_geom_metadata. OpenConnection(LayerInfo)
 * then queries the table's geometry column, SRID, extent, geometry type and row count into
 * properties the getters return, and sets up the WFS translator, table information and Oracle
 * dialect. IDs recognized as 3DML project IDs create an Adapter3DML instead, and the getters
 * prefer it whenever it is set. ResetProperties clears the cached metadata when a connection is
 * reused for another layer.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using LanriDor.SFSDataAdapters.Dialects;
using IxvaTo.Common;
using System.Data;
using IxvaTo.Common.Localization;
using ThreeDML.Db;

namespace LanriDor.SFSDataAdapters
{
    [DataAdapter]
    [LocalizedName("Oracle_Name")]
    public class SFSDataAdapterOracle : SFSDataAdapterWFSDbBase, ILayerProvider
    {

        /// <summary>
        /// Provider factory shared by all instances, filled on the first read of DbProviderFactory.
        /// </summary>
        private static DbProviderFactory Factory;
        /// <summary>
        /// Set when the extent metadata has a third dimension row.
        /// </summary>
        private bool _hasZValue;
        private long _featureCount;

        private Adapter3DML Adapter3DML { get; set; }

        protected LayerType LayerGeometryType { get; set; }
        protected LayerBlock LayerBoundingBox { get; set; }
        protected List<LayerAttribute> LayerAttributeList { get; set; }
        protected string LayerGeometryColumnName { get; set; }
        protected int? LayerSrid { get; set; }

        public bool ReuseConnection { get; set; }

        public SFSDataAdapterOracle(
            [LocalizedName("Oracle_Database")]string database,
            [LocalizedName("Oracle_Port")]string port,
            [LocalizedName("Oracle_ServiceName")]string serviceName,
            [LocalizedName("Oracle_User")]string user,
            [LocalizedName("Oracle_Password")]string password)
        {
            ConnectionString = GetConnectionString(database, port, serviceName, user, password);
        }

        private string GetConnectionString(
            string server,
            string port,
            string serviceName,
            string user,
            string password)
        {
            // Placeholders are filled by plain text replacement; a null argument replaces its
            // placeholder with empty text.
            var connectionString = @"Data Source=(DESCRIPTION = 
                                        (ADDRESS_LIST =
                                            (ADDRESS = 
                                                (PROTOCOL = TCP)(HOST = {SERVER})(PORT = {PORT}))
                                            )
                                            (CONNECT_DATA =
                                                (SERVICE_NAME = {SERVICENAME})
                                            )
                                        );User ID={USERNAME};Password={PASSWORD};";

            if (string.IsNullOrEmpty(server))
            {
                // Without a server, the service name alone becomes the Data Source, such as a net
                // service name resolved by the Oracle client, and the port is not used.
                connectionString = @"Data Source={SERVICENAME};User ID={USERNAME};Password={PASSWORD};";
            }

            return connectionString
                .Replace("{SERVER}", server)
                .Replace("{SERVICENAME}", serviceName)
                .Replace("{PORT}", port)
                .Replace("{USERNAME}", user)
                .Replace("{PASSWORD}", password);
        }

        public bool CheckConnection()
        {
            // Opens and disposes a throwaway connection; any exception while opening is reported
            // as false.
            using (OracleConnection oracleConnection = new OracleConnection(ConnectionString))
            {
                try
                {
                    oracleConnection.Open();
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        public override LayerBlock GetBoundingBox()
        {
            if (Adapter3DML != null)
            {
                return Adapter3DML.GetBoundingBox();
            }

            return LayerBoundingBox;
        }

        public override LayerType GetLayerType()
        {
            if (Adapter3DML != null)
            {
                return Adapter3DML.GetLayerType();
            }

            return LayerGeometryType;
        }

        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            if (Adapter3DML != null)
            {
                return Adapter3DML.GetSupportedSRSList();
            }
            
            // With no SRID, or SRID -1, the authority code is derived from the supplied WKT. With
            // SRID -1 and no WKT the result is "EPSG:-1".
            if ((!LayerSrid.HasValue || LayerSrid.Value == -1) && defaultWKT != null)
            {
                var auth = GdalLayer.GetProjecitonAuthorityNameAndCode(defaultWKT);
                return new List<string> { auth };
            }


            int layerSrid = LayerSrid.Value;
            // So 8307 is reported as "EPSG:4326", while for example SRID 27700 becomes
            // "EPSG:27700".
            if (LayerSrid.Value == 8307) //OGC84CRS
            {
                layerSrid = 4326;
            }
            return new List<string> { "EPSG:" + layerSrid.ToString(CultureInfo.InvariantCulture) };
        }

        protected override SFSDataItem SFSDataItemCreator(DbDataReader reader)
        {
            return new SFSDataItemDatabase(reader);
        }

        protected override DbProviderFactory DbProviderFactory
        {
            get
            {
                if (Factory == null)
                {
                    Factory = OracleClientFactory.Instance;
                }
                return Factory;
            }
        }

        public override List<LayerAttribute> GetAttributes()
        {
            // Attributes are read once per layer and cached; ResetProperties clears the cache.
            if (LayerAttributeList == null)
            {

                if (Adapter3DML != null)
                {
                    LayerAttributeList = Adapter3DML.GetAttributes();
                }
                else
                {
                    var attributeList = new List<LayerAttribute>();

                    Command.CommandTimeout = ScanningCommandTimeout;
                    Command.CommandText =
                        "SELECT column_name, data_type,data_length,data_precision,data_scale FROM ALL_TAB_COLUMNS WHERE owner = :owner"
                        + " AND TABLE_NAME = :tableName AND data_type <> 'SDO_GEOMETRY'";
                    Command.Parameters.Clear();
                    // Owner and table come from the "OWNER.TABLE" ID, and SDO_GEOMETRY columns are
                    // excluded by the query.
                    AddParameter("owner", _layerInfo.ID.Split('.')[0]);
                    AddParameter("tableName", _layerInfo.ID.Split('.')[1]);
                    using (var reader = Command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var currentAttribute = new LayerAttribute();
                            currentAttribute.Name = reader.GetString(0);
                            var type = reader.GetString(1);
                            switch (type)
                            {
                                case "DATE":
                                    currentAttribute.Type = LayerAttributeType.Date;
                                    break;
                                case "NUMBER":
                                    // A null scale counts as 0, so NUMBER(10,2) becomes Double,
                                    // while NUMBER(10) and a bare NUMBER become Integer.
                                    decimal scale = 0;
                                    if (!reader.IsDBNull(4))
                                    {
                                        scale = reader.GetDecimal(4);
                                    }
                                    if (scale > 0)
                                    {
                                        currentAttribute.Type = LayerAttributeType.Double;
                                    }
                                    else
                                    {
                                        currentAttribute.Type = LayerAttributeType.Integer;
                                    }
                                    break;

                                // Every other type, such as VARCHAR2 or TIMESTAMP, is treated as
                                // String.
                                default:
                                    currentAttribute.Type = LayerAttributeType.String;
                                    break;
                            }

                            attributeList.Add(currentAttribute);
                        }
                    }

                    LayerAttributeList = attributeList;

                }


            }

            return LayerAttributeList;
        }

        public override void OpenConnection(LayerInfo layerInfo)
        {
            // Project IDs skip all the table metadata queries; only the Adapter3DML is created.
            if (Adapter3DML.Is3DMLProjectId(layerInfo.ID))
            {
                Adapter3DML = new Adapter3DML(DbDriver.Oracle(ConnectionString, true), layerInfo.ID);
                return;
            }

            base.OpenConnection(layerInfo);

            // When reusing, the open connection is kept and only the cached metadata is cleared,
            // so values from the previous layer do not carry over into this one.
            if (!ReuseConnection)
            {
                OpenConnection();
            }
            else
            {
                ResetProperties();
            }

            // Schema-qualified tables use ROWID, a string, as the feature ID.
            string iDColumn = "ROWID";
            Type iDColumnType = typeof(string);
            // An ID without a dot is prefixed with the current user's schema. Such tables are then
            // keyed by FID_COLUMN as int, and their geometry type is Polygon unless the GTYPE read
            // below replaces it.
            if (_layerInfo.ID.Split(new char[] { '.' }, 2).Length == 1)
            {
                Command.CommandTimeout = ScanningCommandTimeout;
                Command.CommandText = "select user from dual";
                _layerInfo.ID = (string)Command.ExecuteScalar() + "." + _layerInfo.ID;
                iDColumn = ThreeDML.Feature.FID_COLUMN;
                iDColumnType = typeof(int);
                LayerGeometryType = LayerType.Polygon;
            }

            var idParts = _layerInfo.ID.Split('.');
            // After qualification the ID must be exactly two non-empty parts, such as "GIS.ROADS".
            if (idParts.Length != 2 || idParts[0].Length == 0 || idParts[1].Length == 0)
            {
                throw new ArgumentException("Invalid layer identifier: " + _layerInfo.ID);
            }

            //Get geometry column name and SRID
            Command.CommandTimeout = ScanningCommandTimeout;
            Command.CommandText =
                "SELECT COLUMN_NAME,SRID FROM all_sdo_geom_metadata" +
                " where table_name = :tableName and owner = :owner";
            Command.Parameters.Clear();
            AddParameter("tableName", _layerInfo.ID.Split('.')[1]);
            AddParameter("owner", _layerInfo.ID.Split('.')[0]);
            using (DbDataReader reader = Command.ExecuteReader())
            {
                // Only the first metadata row is used; a table missing from the metadata view
                // throws.
                if (!reader.Read())
                {
                    throw new ArgumentException("Layer not found: " + _layerInfo.ID);
                }

                LayerGeometryColumnName = reader.GetString(0);

                if (reader.IsDBNull(1))
                {
                    // -1 marks a missing SRID, and GetSupportedSRSList treats it like no SRID.
                    LayerSrid = -1;
                }
                else
                {
                    LayerSrid = (int)(reader.GetDecimal(1));
                }


            }

            //Get bounding box
            Command.CommandText =
                "SELECT dim.SDO_LB, dim.SDO_UB FROM all_sdo_geom_metadata usgm, TABLE(usgm.diminfo) dim" +
                " where usgm.table_name = :tableName and usgm.owner = :owner order by dim.SDO_DIMNAME";
            // Reuses the :tableName and :owner parameters bound above, since Parameters is not
            // cleared in between. Rows are ordered by dimension name: the first gives the X bounds
            // and the second the Y bounds.
            using (DbDataReader reader = Command.ExecuteReader())
            {
                reader.Read();
                double x1 = (double)reader.GetDecimal(0);
                double x2 = (double)reader.GetDecimal(1);
                reader.Read();
                double y1 = (double)reader.GetDecimal(1);
                double y2 = (double)reader.GetDecimal(0);

                // Geographic SRIDs set the extra LayerBlock flag.
                if (LayerSrid == 8307 || LayerSrid == 4326) //OGC84CRS, WGS84
                {
                    LayerBoundingBox = new LayerBlock(x1, y1, x2, y2, true);
                }

                else
                {
                    LayerBoundingBox = new LayerBlock(x1, y1, x2, y2);
                }

                // A third dimension row means the layer has Z values.
                _hasZValue = reader.Read();
            }

            //Get geometry type
            Command.CommandText = "SELECT t." + LayerGeometryColumnName + ".SDO_GTYPE FROM " + _layerInfo.ID + " t where rownum = 1";
            // The GTYPE query has no bind variables, so the earlier ones are cleared; only one row
            // of the table is sampled.
            Command.Parameters.Clear();

            var result = Command.ExecuteScalar();
            if (result != null && result != DBNull.Value)
            {
                // SDO_GTYPE has the form DLTT, so modulo 100 keeps the type digits: 2003 gives 3
                // and 3002 gives 2, which are then cast to the LayerType with that value.
                LayerGeometryType = (LayerType)((decimal)result % 100);
            }

            var countQuery = "SELECT COUNT(*) FROM {0}";
            Command.Parameters.Clear();
            Command.CommandText = string.Format(countQuery, _layerInfo.ID);
            // A failing query or a null result leaves the feature count at 0 instead of failing
            // the open.
            try
            {
                var obj = Command.ExecuteScalar();
                _featureCount = obj != null ? long.Parse(obj.ToString(), CultureInfo.InvariantCulture) : 0;
            }
            catch
            {
                _featureCount = 0;
            }

            // Runs last because the translator, table information and dialect need the geometry
            // type, column and SRID read above.
            WFSTranslator.Init(_layerInfo.Name, LayerGeometryType);
            TInfo = new TableInformation(_layerInfo.ID, iDColumn, iDColumnType, LayerGeometryColumnName, LayerSrid);
            Dialect = new OracleDialect(TInfo);
        }

        private void ResetProperties()
        {
            // Clears every value OpenConnection(LayerInfo) fills, along with the attribute cache
            // and any Adapter3DML.
            LayerGeometryType = LayerType.Unknown;
            LayerGeometryColumnName = null;
            LayerSrid = null;
            _featureCount = 0;
            _hasZValue = false;
            LayerBoundingBox = null;
            LayerAttributeList = null;
            Adapter3DML = null;
        }

        public override long GetFeatureCount()
        {
            return _featureCount;
        }

        public string GetGeomColumn()
        {
            return LayerGeometryColumnName;
        }

        public override List<LayerInfo> GetLayersList()
        {

            var result = new List<LayerInfo>();

            Command.CommandTimeout = ScanningCommandTimeout;
            // Each registered spatial table becomes one layer, with ID "OWNER.TABLE" and the table
            // name as its display name.
            Command.CommandText = "select owner, table_name from all_sdo_geom_metadata order by owner,table_name";
            using (DbDataReader reader = Command.ExecuteReader())
            {
                while (reader.Read())
                {
                    LayerInfo item = new LayerInfo();
                    item.ID = reader.GetValue(0).ToString() + "." + reader.GetValue(1).ToString();
                    item.Name = reader.GetValue(1).ToString();
                    result.Add(item);
                }
                reader.Dispose();
                reader.Close();
            }
            return result;
        }

        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            try
            {
                // Any exception while touching the Oracle client factory becomes false with a
                // localized reason.
                return TestOracleExistence();
            }
            catch (Exception)
            {
                failReason = Localization.L._("Oracle_CannotUse");
                return false;
            }
        }

        private static bool TestOracleExistence()
        {
            return OracleClientFactory.Instance != null;
        }

        public bool HasZValue()
        {
            return _hasZValue;
        }

        public override SerializableStringDictionary<object> GetLayerProperties()
        {
            if (Adapter3DML != null)
            {
                return Adapter3DML.GetLayerProperties();
            }

            return base.GetLayerProperties();
        }

        public override Guid GetGuid()
        {
            if (Adapter3DML != null)
            {
                return Adapter3DML.GetGuid();
            }

            return base.GetGuid();
        }

        public async System.Threading.Tasks.Task<byte[]> GetMesh(long id)
        {
            // Mesh calls need a connection opened with a 3DML project ID; otherwise Adapter3DML is
            // null.
            return await Adapter3DML.GetMesh(id);
        }

        public async System.Threading.Tasks.Task<byte[]> GetMeshIndex(long id)
        {
            return await Adapter3DML.GetMeshIndex(id);
        }

        public string FeatureLayerIndexToTabeName(int index)
        {
            // Uppercased with the invariant culture, matching how Oracle stores unquoted
            // identifiers.
            return Adapter3DML.FeatureLayerIndexToTabeName(index).ToUpperInvariant();
         }

        public byte[] Extract3DMLData(string command, string param)
        {
            return Adapter3DML.Extract3DMLData(command, param);
        }
    }
}
