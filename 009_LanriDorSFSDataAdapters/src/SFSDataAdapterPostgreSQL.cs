/*
 * Serves PostGIS tables as feature layers on top of the base database WFS adapter. The constructor
 * builds an Npgsql connection string. OpenConnection reads the layer's geometry column, SRID,
 * geometry type, projection WKT, single-column primary key and estimated row count from the
 * catalogs, then picks a SQL dialect by PostGIS major version. The bounding box and attribute list
 * are computed on first request and cached; ResetProperties clears them when a connection is
 * reused. Every query uses the shared Command, so each step sets CommandText and clears Parameters
 * first.
 */
using Npgsql;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using LanriDor.SFSDataAdapters.Dialects;
using LanriDor.SFSDataAdapters.Filter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace LanriDor.SFSDataAdapters
{
	[DataAdapter]
	[LocalizedName("Postgre_Name")]
	public class SFSDataAdapterPostgreSQL : SFSDataAdapterWFSDbBase, ILayerProvider
	{
		/// <summary>
		/// Geometry type, geometry column and SRID come from the geometry_columns row read in
		/// OpenConnection; _srid stays null until then and after ResetProperties.
		/// </summary>
		private LayerType _geometryType;
		private string _geomColumn;
		private int? _srid;
		/// <summary>
		/// Projection WKT from spatial_ref_sys for _srid, or null when no row matches;
		/// GetSupportedSRSList prefers it over the raw SRID.
		/// </summary>
		private string _wkt;

		/// <summary>
		/// The two halves of the layer ID "schema.table", split at the first dot only.
		/// </summary>
		private string _schema;
		private string _table_name;

		/// <summary>
		/// Row count estimated from pg_class.reltuples, not an exact count; 0 when the lookup
		/// fails.
		/// </summary>
		private long _featureCount;
		/// <summary>
		/// Lazy caches where null means "not computed yet", so ResetProperties nulls them to force
		/// recomputation for a new layer.
		/// </summary>
		private LayerBlock _boundingBox;
		private List<LayerAttribute> _attributeList;

		private Adapter3DML Adapter3DML { get; set; }
		/// <summary>
		/// When true, OpenConnection keeps the existing connection and only clears cached layer
		/// state.
		/// </summary>
		public bool ReuseConnection { get; set; }

		/// <summary>
		/// Doubles single quotes so the value can sit inside a single-quoted SQL or
		/// connection-string literal, e.g. O'Neil becomes O''Neil; null stays null.
		/// </summary>
		private string EscapeSqlValue(string s)
		{
			return s?.Replace("'", "''");
		}

		/// <summary>
		/// Wraps a name in double quotes and doubles embedded ones, e.g. my"tab becomes "my""tab";
		/// null yields an empty quoted name.
		/// </summary>
		private static string QuoteIdentifier(string s)
		{
			return "\"" + s?.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Portgre SQL Feature Layers adapter
		/// </summary>
		/// <param name="server">PostgreSQL server name or IP Address</param>
		/// <param name="port">PostgreSQL server port</param>
		/// <param name="user">User</param>
		/// <param name="password">Password</param>
		/// <param name="database">PostgreSQL database name</param>
		public SFSDataAdapterPostgreSQL([LocalizedName("Postgre_Server")] string server,
			[LocalizedName("Postgre_Port")] string port,
			[LocalizedName("Postgre_User")] string user,
			[LocalizedName("Postgre_Password")] string password,
			[LocalizedName("Postgre_Database")] string database)
		{
			// Empty port or server fall back to 5432 and localhost.
			if (String.IsNullOrEmpty(port))
				port = "5432";

			if (string.IsNullOrEmpty(server))
				server = "localhost";

			// The Database key is left out when no database is given; ScanningCommandTimeout feeds
			// both timeout and CommandTimeout, and the quote-doubled password goes inside single
			// quotes.
			if (string.IsNullOrEmpty(database))
			{
				ConnectionString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Server={0};Port={1};User Id={2};Password='{3}';timeout={4};CommandTimeout={4}",
					server,
					port,
					user,
					EscapeSqlValue(password),
					ScanningCommandTimeout);
			}
			else
			{
				ConnectionString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Server={0};Port={1};User Id={2};Password='{3}';Database={4};timeout={5};CommandTimeout={5}",
					server,
					port,
					user,
					EscapeSqlValue(password),
					database,
					ScanningCommandTimeout);
			}
		}

		protected override DbProviderFactory DbProviderFactory => NpgsqlFactory.Instance;

		protected override void SetSslCertificate(DbConnection connection)
		{
			SetPgSslCertificate(connection);
		}

		/// <summary>
		/// Hands CertificateAuthManager a handler that, given a certificate, makes the Npgsql
		/// connection add it to the client certificates it offers; the cast requires an
		/// NpgsqlConnection. Used by both the base-class hook and CheckConnection.
		/// </summary>
		public static void SetPgSslCertificate(DbConnection connection)
		{
			CertificateAuthManager.SetSslConnection(connection, delegate (X509Certificate2 cert)
			{
				((NpgsqlConnection)connection).ProvideClientCertificatesCallback = delegate (X509CertificateCollection certs)
				{
					certs.Add(cert);
				};
			});
		}

		public override LayerBlock GetBoundingBox()
		{
			if (Adapter3DML != null)
				return Adapter3DML.GetBoundingBox();

			// Tries in order the older ST_Estimated_Extent, then ST_EstimatedExtent, then the
			// exact ST_Find_Extent only when SkipBBOXCalc is off; each failed attempt leaves
			// extent empty for the next one.
			if (_boundingBox == null)
			{
				try
				{
					string createEstimatedExtentStatement = "";
					if (!_layerInfo.SkipBBOXCalc)
					{
						// ANALYZE refreshes the statistics the estimated-extent functions read,
						// and is sent in the same command text ahead of the select.
						createEstimatedExtentStatement = String.Format("ANALYZE {0}.{1}({2}); ", QuoteIdentifier(_schema), QuoteIdentifier(_table_name), QuoteIdentifier(TInfo.GeomColumn));
					}
					Command.CommandText = String.Format("{3}select ST_Estimated_Extent('{0}', '{1}', '{2}')::TEXT;", EscapeSqlValue(_schema), EscapeSqlValue(_table_name), EscapeSqlValue(TInfo.GeomColumn), createEstimatedExtentStatement);
					Command.Parameters.Clear();
					string extent;

					try
					{
						extent = Command.ExecuteScalar()?.ToString();
					}
					catch (Exception e)
					{
						extent = null;
					}

					if (string.IsNullOrEmpty(extent))
					{
						try
						{
							Command.CommandText = String.Format("select ST_EstimatedExtent('{0}', '{1}', '{2}')::TEXT;", EscapeSqlValue(_schema), EscapeSqlValue(_table_name), EscapeSqlValue(TInfo.GeomColumn));
							extent = Command.ExecuteScalar()?.ToString();
						}
						catch (Exception e)
						{
							extent = null;
						}
					}

					if (!_layerInfo.SkipBBOXCalc && string.IsNullOrEmpty(extent))
					{
						try
						{
							Command.CommandText = String.Format("select ST_Find_Extent('{0}', '{1}', '{2}')::TEXT;", EscapeSqlValue(_schema), EscapeSqlValue(_table_name), EscapeSqlValue(TInfo.GeomColumn));
							extent = Command.ExecuteScalar()?.ToString();
						}
						catch (Exception e)
						{
						}
					}

					//failed to calculate bbox with PostGIS - using default world bounding box
					if (string.IsNullOrEmpty(extent))
					{
						// With no extent, SRID 4326 is treated as lat/lon and gets the whole
						// world, with y1 as the top (90) and y2 as the bottom (-90); any other
						// SRID gets an all-zero box.
						bool isLatLon = _srid == 4326;
						double x1 = isLatLon ? -180 : 0;
						double y1 = isLatLon ? 90 : 0;
						double x2 = isLatLon ? 180 : 0;
						double y2 = isLatLon ? -90 : 0;

						_boundingBox = new LayerBlock(x1, y1, x2, y2, isLatLon);
					}
					else
					{
						// The text is a box such as "BOX(1 2,3 4)": dropping the 4-character
						// prefix and the closing parenthesis leaves "1 2,3 4", split into xmin,
						// ymin, xmax, ymax and passed as (1, 4, 3, 2), top edge second as in the
						// world box.
						extent = extent.Substring(4, extent.Length - 5);
						string[] bbox = extent.Split(new char[] { ' ', ',' });

						bool isLatLon = _srid == 4326;

						_boundingBox = new LayerBlock(
							Double.Parse(bbox[0], System.Globalization.CultureInfo.InvariantCulture),
							Double.Parse(bbox[3], System.Globalization.CultureInfo.InvariantCulture),
							Double.Parse(bbox[2], System.Globalization.CultureInfo.InvariantCulture),
							Double.Parse(bbox[1], System.Globalization.CultureInfo.InvariantCulture),
							isLatLon);
					}
				}
				catch (NpgsqlException ex)
				{
					// Database errors escaping the inner catches are logged and cached as an
					// all-zero box, so later calls do not retry.
					Logger.Warn(String.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.L._("Postgre_ExtentError"), _layerInfo.ID), ex);
					_boundingBox = new LayerBlock(0, 0, 0, 0, _srid == 4326);
				}
			}

			return _boundingBox;
		}

		public override LayerType GetLayerType()
		{
			if (Adapter3DML != null)
				return Adapter3DML.GetLayerType();
			else
				return _geometryType;
		}

		/// <summary>
		/// Order: 3DML list; the authority code derived from the stored WKT unless it comes back as
		/// EPSG:1; the default WKT when the SRID is null, -1 or 0; "EPSG:" plus a positive SRID,
		/// e.g. 3857 gives "EPSG:3857"; otherwise EPSG:1.
		/// </summary>
		public override List<string> GetSupportedSRSList(string defaultWKT)
		{
			if (Adapter3DML != null)
				return Adapter3DML.GetSupportedSRSList();

			if (!string.IsNullOrEmpty(_wkt))
			{
				string resultWKT = GdalLayer.GetProjecitonAuthorityNameAndCode(_wkt);
				if (resultWKT != "EPSG:1")
					return new List<string>
					{
						resultWKT
					};
			}

			if ((_srid == null || _srid == -1 || _srid == 0) && defaultWKT != null)
			{
				string resultWKT = GdalLayer.GetProjecitonAuthorityNameAndCode(defaultWKT);
				return new List<string>
				{
					resultWKT
				};
			}
			if (_srid > 0)
			{
				return new List<string> { "EPSG:" + _srid.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) };
			}
			return new List<string> { "EPSG:1" };
		}

		public override List<LayerAttribute> GetAttributes()
		{
			Logger.Debug("GetAttributes");

			// Computed once; attributes come from the 3DML adapter or from pg_attribute for the
			// schema and table split from the layer ID.
			if (_attributeList == null)
			{
				if (Adapter3DML != null)
					_attributeList = Adapter3DML.GetAttributes();
				else
				{
					var attributeList = new List<LayerAttribute>();
					string[] values = _layerInfo.ID.Split(new char[] { '.' }, 2);
					// attnum > 0 skips system columns; geometry-typed columns and a column named
					// gid are left out.
					Command.CommandText = @"SELECT a.attname, t.typname
FROM pg_attribute a
	INNER JOIN pg_class c ON c.oid = a.attrelid 
	INNER JOIN pg_namespace n ON n.nspowner = c.relowner or n.oid = c.relnamespace
	INNER JOIN pg_type t ON a.atttypid = t.oid
WHERE 
 c.relname = @table_name
 AND n.nspname = @schema
AND a.attnum > 0 AND a.attrelid = c.oid 
AND a.atttypid = t.oid 
AND c.relnamespace=n.oid 
AND t.typname <> 'geometry'
AND a.attnum > 0
AND a.attname <> 'gid'; ";
					Command.Parameters.Clear();

					AddParameter("schema", values[0]);
					AddParameter("table_name", values[1]);

					using (DbDataReader columnsReader = Command.ExecuteReader())
					{
						while (columnsReader.Read())
						{
							LayerAttribute attr = new LayerAttribute();
							attr.Name = columnsReader.GetString(0);
							attr.Type = DbType2AttributeType(columnsReader.GetString(1));
							attributeList.Add(attr);
						}
					}

					_attributeList = attributeList;
				}
			}

			return _attributeList;
		}

		/// <summary>
		/// Maps pg_type names to attribute types; any unlisted name, e.g. bool or text, becomes
		/// String.
		/// </summary>
		private static LayerAttributeType DbType2AttributeType(string dbType)
		{
			switch (dbType)
			{
				case "timestamptz":
				case "timetz":
				case "date":
				case "time":
				case "timestamp":
					return LayerAttributeType.Date;
				case "bigint":
				case "int2":
				case "int4":
				case "int8":
				case "int":
				case "integer":
				case "smallint":
					return LayerAttributeType.Integer;
				case "float4":
				case "float8":
				case "real":
				case "decimal":
				case "numeric":
				case "double precision":
				case "money":
					return LayerAttributeType.Double;
				default:
					return LayerAttributeType.String;
			}
		}

		/// <summary>
		/// Must run before the layer-describing methods, which read the fields and TInfo set here;
		/// the base call comes first because it sets _layerInfo.
		/// </summary>
		public override void OpenConnection(LayerInfo layerInfo)
		{
			base.OpenConnection(layerInfo);

			if (!ReuseConnection)
				OpenConnection();
			else
				ResetProperties();

			string idColumnName = null;

			// A split count of 2 keeps later dots in the table name, e.g. "public.a.b" gives
			// schema public and table a.b.
			string[] values = _layerInfo.ID.Split(new char[] { '.' }, 2);
			_schema = values[0];
			_table_name = values[1];
			Command.CommandText = "select f_geometry_column,srid,type from geometry_columns where f_table_schema = @schema and f_table_name = @table_name";
			Command.Parameters.Clear();

			AddParameter("schema", values[0]);
			AddParameter("table_name", values[1]);
			using (DbDataReader layerReader = Command.ExecuteReader())
			{
				// Only the first geometry_columns row is read, so a table with several geometry
				// columns uses whichever one the catalog returns first.
				layerReader.Read();
				_geomColumn = layerReader.GetString(0);
				_srid = layerReader.GetInt32(1);
				_geometryType = GetGeometryType(layerReader.GetString(2));
			}

			Command.CommandText = "select srtext from SPATIAL_REF_SYS where srid = @srid";
			Command.Parameters.Clear();
			AddParameter("srid", _srid);
			var projection = Command.ExecuteScalar();
			_wkt = projection?.ToString();

			// Lists primary-key columns; a second row means a composite key and is rejected, while
			// no row leaves idColumnName null.
			Command.CommandText = @"select column_name from information_schema.key_column_usage kcu
                                    inner join INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS tc 
                                        on tc.CONSTRAINT_TYPE = 'PRIMARY KEY' 
                                           and tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME
                                           and tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA
                                           and tc.TABLE_SCHEMA = kcu.TABLE_SCHEMA
                                           and tc.TABLE_NAME = kcu.TABLE_NAME
                                    where kcu.table_schema=@schema and kcu.table_name=@table_name and kcu.position_in_unique_constraint is null";
			Command.Parameters.Clear();
			AddParameter("schema", values[0]);
			AddParameter("table_name", values[1]);
			using (DbDataReader reader = Command.ExecuteReader())
			{
				if (reader.Read())
				{
					idColumnName = reader.GetString(0);
					if (reader.Read())
					{
						throw new AdapterCriticalException("Table " + _layerInfo.ID + " has complex primary key. PostgreSQL adapter can only work with tables that have simple(one-column) primary key.");
					}
					Logger.Debug("_idColumnName = " + idColumnName);
				}
			}

			// retrieve feature count with a nice tip https://wiki.postgresql.org/wiki/Count_estimate
			string sqlTmpl = "SELECT reltuples::bigint AS estimate FROM pg_class where relname=@table_name;";
			Command.Parameters.Clear();
			Command.CommandText = sqlTmpl;
			AddParameter("table_name", values[1]);
			try
			{
				var featureCount = Command.ExecuteScalar();
				_featureCount = featureCount != null ? Int64.Parse(featureCount.ToString(), System.Globalization.CultureInfo.InvariantCulture) : 0;
			}
			catch
			{
				_featureCount = 0;
			}

			// The ID column type is given as int for every table.
			TInfo = new TableInformation(_layerInfo.ID, idColumnName, typeof(int), _geomColumn, _srid);

			// check PostGIS version
			Command.CommandText = "SELECT PostGIS_version();";
			Command.Parameters.Clear();
			var postGisVersion = Command.ExecuteScalar() as string;
			// A version string starting with "1" selects the PostGIS 1 dialect; any other version
			// uses the PostGIS 2 dialect.
			if (postGisVersion.StartsWith("1"))
			{
				Dialect = new PostGISSQLDialect(TInfo);
			}
			else
			{
				Dialect = new PostGIS2SQLDialect(TInfo);
			}

			this.WFSTranslator.Init(_layerInfo.Name, _geometryType);
		}

		/// <summary>
		/// Returns every per-layer field to its unset value so a reused connection does not serve
		/// the previous layer's cached box, attributes or SRID.
		/// </summary>
		private void ResetProperties()
		{
			_geometryType = LayerType.Unknown;
			_geomColumn = null;
			_srid = null;
			_wkt = null;
			_schema = null;
			_table_name = null;
			_featureCount = 0;
			_boundingBox = null;
			_attributeList = null;
		}

		public override long GetFeatureCount()
		{
			return _featureCount;
		}

		public string GetGeomColumn()
		{
			return _geomColumn;
		}

		public string GetWKT()
		{
			return _wkt;
		}

		/// <summary>
		/// Opens a separate short-lived connection with the same string and certificate setup,
		/// leaving Command untouched; any exception yields false.
		/// </summary>
		public bool CheckConnection()
		{
			using (var tempConenction = new NpgsqlConnection(this.ConnectionString))
			{
				try
				{
					SetPgSslCertificate(tempConenction);
					tempConenction.Open();
				}
				catch (Exception)
				{
					return false;
				}
			}
			return true;
		}

		public override List<LayerInfo> GetLayersList()
		{
			List<LayerInfo> result = new List<LayerInfo>();

			// One entry per geometry_columns row, with ID "schema.table" and the bare table name;
			// a table with two geometry columns appears twice.
			Command.CommandText = "select f_table_schema || '.' || f_table_name as TableId,f_table_name as TableName  from geometry_columns";
			Command.Parameters.Clear();
			using (DbDataReader reader = Command.ExecuteReader())
			{
				while (reader.Read())
				{
					LayerInfo li = new LayerInfo();
					li.ID = reader.GetValue(0).ToString();
					li.Name = reader.GetValue(1).ToString();
					result.Add(li);
				}
			}
			return result;
		}

		/// <summary>
		/// Plain and M variants map to the same type; any other name, e.g. GEOMETRY, becomes a
		/// collection.
		/// </summary>
		private static LayerType GetGeometryType(string geometryTypeName)
		{
			switch (geometryTypeName)
			{
				case "POINT":
				case "POINTM":
					return LayerType.Point;

				case "LINESTRING":
				case "LINESTRINGM":
					return LayerType.Line;

				case "POLYGON":
				case "POLYGONM":
					return LayerType.Polygon;

				case "MULTIPOINT":
				case "MULTIPOINTM":
					return LayerType.Multipoint;

				case "MULTILINESTRING":
				case "MULTILINESTRINGM":
					return LayerType.Multiline;

				case "MULTIPOLYGON":
				case "MULTIPOLYGONM":
					return LayerType.Multipolygon;

				case "GEOMETRYCOLLECTION":
				case "GEOMETRYCOLLECTIONM":
					return LayerType.Collection;

				default:
					return LayerType.Collection;
			}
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

		/// <summary>
		/// Mesh and 3DML calls go straight to Adapter3DML, with no database fallback.
		/// </summary>
		public async Task<byte[]> GetMesh(long id)
		{
			return await Adapter3DML.GetMesh(id);
		}

		public async Task<byte[]> GetMeshIndex(long id)
		{
			return await Adapter3DML.GetMeshIndex(id);
		}

		public string FeatureLayerIndexToTabeName(int index)
		{
			// Prefixes the public schema and lowercases the 3DML table name, e.g. Buildings
			// becomes public.buildings.
			return "public." + Adapter3DML.FeatureLayerIndexToTabeName(index).ToLowerInvariant();
		}

		public byte[] Extract3DMLData(string command, string param)
		{
			return Adapter3DML.Extract3DMLData(command, param);
		}
	}
}
