/*
 * Reads vector layers from an Oracle schema: layer metadata comes from the us_geometry.LAYERS
 * table, and each layer's rows come from a table named LAYER_ plus the layer ID.
 * OpenConnection(LayerInfo) has to run before GetAttributes, because it sets _layerInfo, the
 * bounds, the geometry type, the translator and the SQL dialect that later queries use. Attribute
 * names and types come from an XML document stored in one row's attributes column. Result rows are
 * wrapped as SFSDataItemValmeRa objects.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Xml;
using IxvaTo.Common;
using LanriDor.SFSDataAdapters.Dialects;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
    [DataAdapter]
    [LocalizedName("FenroBex_Name")]
    public class SFSDataAdapterValmeRa : SFSDataAdapterOracle
    {
        #region Constructors

        /// <summary>
        /// The constructor accepts the global connection parameters
        /// </summary>
        /// <param name="database">The database we should connect to</param>
        /// <param name="port">Port to be used for the connection</param>
        /// <param name="serviceName">Service name</param>
        /// <param name="user">User to connect to the database</param>
        /// <param name="password">User password</param>
        public SFSDataAdapterValmeRa(
            [LocalizedName("Oracle_Database")] string database,
            [LocalizedName("Oracle_Port")] string port,
            [LocalizedName("Oracle_ServiceName")] string serviceName,
            [LocalizedName("Oracle_User")] string user,
            [LocalizedName("Oracle_Password")] string password)
            : base(database, port, serviceName, user, password)
        {
            // The option is appended after the base constructor builds its string, so it applies
            // on top of whatever the base set.
            ConnectionString = ConnectionString + ";pooling=false"; //Connection pooling disabled
        }

        #endregion // Constructors

        #region Protected Methods

        /// <summary>
        /// Each row read by the base adapter is turned into this adapter's item type.
        /// </summary>
        protected override SFSDataItem SFSDataItemCreator(DbDataReader reader)
        {
            return new SFSDataItemValmeRa(reader);
        }

        #endregion // Protected Methods
        /// <summary>
        /// Queries once and caches the result in LayerAttributeList; later calls return the cached
        /// list. Each child element of the XML root becomes an attribute named after the element
        /// and typed by the integer before the comma in its t attribute, so &lt;road t="3,50"/&gt;
        /// gives attribute road of type 3; the size after the comma is not kept.
        /// </summary>
        public override List<LayerAttribute> GetAttributes()
        {
            if (LayerAttributeList == null)
            {
                var attributeList = new List<LayerAttribute>();

                Command.CommandTimeout = ScanningCommandTimeout;
                // Relies on _layerInfo set by OpenConnection(LayerInfo); rownum = 1 takes the
                // attribute description from a single row.
                Command.CommandText = "select attributes from " + _layerInfo.ID + " where rownum = 1";
                Command.Parameters.Clear();

                var attrs = (string)Command.ExecuteScalar();

                var doc = new XmlDocument();
                doc.LoadXml(attrs);
               
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    //attributes specified like: t="17,32000"
                    //t=layerAttributeType,maxSize
                    var types = node.Attributes["t"].Value.Split(',');

                    var layerAttr = new LayerAttribute();
                    layerAttr.Name = node.Name;
                    layerAttr.Type = (LayerAttributeType)int.Parse(types[0], CultureInfo.InvariantCulture);

                    attributeList.Add(layerAttr);
                }

                LayerAttributeList = attributeList;
            }

            return LayerAttributeList;
        }

        /// <summary>
        /// Ordinals of the columns selected in OpenConnection, matching the SELECT order NAME,
        /// LAYERTYPE, mbr.
        /// </summary>
        private enum LayerPropertiesColumns
        {
            Name,
            Type,
            BoundingBox
        }

        public override void OpenConnection(LayerInfo layerInfo)
        {
            if (layerInfo == null) throw new ArgumentNullException("layerInfo");

            // The caller's ID names a row in LAYERS, while the data table is that ID behind the
            // US_GEOMETRY.LAYER_ prefix; for example ID 12 gives US_GEOMETRY.LAYER_12. The name is
            // kept as given.
            _layerInfo = new LayerInfo("US_GEOMETRY.LAYER_" + layerInfo.ID, layerInfo.Name);

            OpenConnection();

            Command.CommandTimeout = ScanningCommandTimeout;
            // The id is bound as a parameter; the prefixed _layerInfo.ID is not used here.
            Command.CommandText = "Select NAME,LAYERTYPE,mbr from us_geometry.LAYERS Where ID=:id";
            Command.Parameters.Clear();
            var idParameter = Command.CreateParameter();
            idParameter.ParameterName = "id";
            idParameter.Value = layerInfo.ID;
            Command.Parameters.Add(idParameter);

            using (var reader = Command.ExecuteReader())
            {
                reader.Read();

                // A null mbr column falls back to the whole-globe extent.
                if (!reader.IsDBNull((int)LayerPropertiesColumns.BoundingBox))
                    InitializeBoundingBoxFromXmlBoundingBox(reader.GetString((int)LayerPropertiesColumns.BoundingBox));
                else
                    LayerBoundingBox = new LayerBlock(-180, 90, 180, -90);

                // Set unconditionally and matched by the SRID given to TableInformation below.
                LayerSrid = 8307;

                var layerType = reader.GetString((int)LayerPropertiesColumns.Type);
                // Type strings other than the three listed leave LayerGeometryType unchanged.
                switch (layerType)
                {
                    case "gml:PointType":
                        LayerGeometryType = LayerType.Point;
                        break;
                    case "gml:PolygonType":
                        LayerGeometryType = LayerType.Polygon;
                        break;
                    case "gml:LineType":
                        LayerGeometryType = LayerType.Line;
                        break;
                }

                reader.Dispose();
                reader.Close();
            }

            // Clearing the parameters keeps the id binding from carrying into later commands that
            // reuse this Command.
            Command.Parameters.Clear();

            //Create the translator
            WFSTranslator.Init(_layerInfo.Name, LayerGeometryType);

            //Create oracle specific objects
            TInfo = new TableInformation(_layerInfo.ID, "Id", typeof(int), "Geometry", 8307);
            Dialect = new FenroBexDialect(TInfo);
        }

        /// <summary>
        /// Lists only rows with published = 1, ordered by id; both columns are converted to
        /// strings, so numeric ids become the text that OpenConnection(LayerInfo) later prefixes.
        /// </summary>
        public override List<LayerInfo> GetLayersList()
        {
            var layersList = new List<LayerInfo>();

            Command.CommandTimeout = ScanningCommandTimeout;
            Command.CommandText = "select id, name from layers where published = 1 order by id";

            using (var reader = Command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var li = new LayerInfo();
                    li.ID = reader.GetValue(0).ToString();
                    li.Name = reader.GetValue(1).ToString();
                    layersList.Add(li);
                }

                reader.Dispose();
                reader.Close();
            }

            return layersList;
        }

        /// <summary>
        /// Starts from an all-zero box, so a parse failure leaves that box rather than a previous
        /// layer's bounds. Any XML or number error is logged at debug level and swallowed. Expects
        /// a root element with minx, miny, maxx and maxy attributes, each parsed with the invariant
        /// culture.
        /// </summary>
        private void InitializeBoundingBoxFromXmlBoundingBox(string boundingBoxString)
        {
            LayerBoundingBox = new LayerBlock(0, 0, 0, 0);
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(boundingBoxString);
                LayerBoundingBox = new LayerBlock(
                    double.Parse(doc.DocumentElement.Attributes["minx"].Value, CultureInfo.InvariantCulture),
                    double.Parse(doc.DocumentElement.Attributes["miny"].Value, CultureInfo.InvariantCulture),
                    double.Parse(doc.DocumentElement.Attributes["maxx"].Value, CultureInfo.InvariantCulture),
                    double.Parse(doc.DocumentElement.Attributes["maxy"].Value, CultureInfo.InvariantCulture));
            }
            catch (Exception iex)
            {
                Logger.Debug("Error reading bouding box info from db. Xml:" + boundingBoxString, iex);
            }
        }

    }
}
