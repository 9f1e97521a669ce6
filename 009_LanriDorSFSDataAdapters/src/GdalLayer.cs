/*
 * Wraps one OGR data source and a single layer within it. The data source is opened read-only or
 * for update, and the constructor resolves the layer by index or by name. Other classes read the
 * layer's schema, extent, geometry kind and spatial reference through it, and through it they
 * insert, update or delete features inside layer transactions. The static constructor prepares the
 * native GDAL environment before any instance opens a source. Each edit adds the envelope of every
 * touched feature to a caller-supplied list of LayerBlock values. Dispose releases both native
 * handles.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using ThreeDML.FeatureLayer;
using OSGeo.OGR;
using IxvaTo.Common;
using LanriDor.SFSDataAdapters.Filter;
using System.Text;
using LanriDor;
using System.Globalization;
using System.Runtime;
using LanriDor.SFSDataAdapters.Properties;
using System.Linq;
using System.IO;
using IxvaTo.Common.Localization;
using UIBase;
namespace LanriDor.SFSDataAdapters
{
  public class GdalLayer : IDisposable
  {
    public DataSource DataSource { get; private set; }
    public Layer Layer { get; private set; }
    public long SourceSize { get; private set; }
		
    public GdalLayer(string driverName, string connectionString, bool updateMode)
      : this(driverName, connectionString, null, updateMode)
    { }
		/// <summary>
		/// Runs before the first instance is created. PATH is extended first so the native
		/// libraries can be found, and then the OGR drivers are registered before any Ogr.Open
		/// call.
		/// </summary>
		static GdalLayer()
		{
			NativeHelper.RegisterNativeDirectory();
			NativeHelper.RegisterGDAL();
		}
		
    /// <summary>
    /// Any exception from Ogr.Open is swallowed, so a failed open and a null result both end in the
    /// same localized "could not open" exception. The update flag is passed to OGR as 1 or 0.
    /// </summary>
    public GdalLayer(string driverName, string connectionString, string layerName, bool updateMode)
    {
			try
			{
				if (updateMode)
				{
					//Updateable connection
					DataSource = Ogr.Open(connectionString, 1);
				}
				else
				{
					//Readonly connection
					DataSource = Ogr.Open(connectionString, 0);
				}
			}
			catch { }

			// Reached with a null DataSource when Ogr.Open threw or found no driver for the
			// connection string.
			if (DataSource == null)
			{
				throw new Exception(
						String.Format(CultureInfo.CurrentCulture, Localization.L._("Shape_CouldNotOpenFile")
						,connectionString));
			}
			// SourceSize is read only to decide whether GetBoundingBox may run its GeoPackage SQL.
			// When the connection string is not a readable file path, FileInfo throws and the size
			// stays 0, which still passes that size check.
			try
			{
				SourceSize = (new FileInfo(connectionString)).Length;
			}
			catch { }
			// A null name selects the first layer. A name is looked up through the driver first,
			// and if that fails every layer is scanned by exact, case-sensitive name.
			if (layerName == null)
			{
				// Get the first layer
				Layer = DataSource.GetLayerByIndex(0);
			}
			else
			{
				Layer = DataSource.GetLayerByName(layerName);
				// Null entries are skipped, and the first layer whose GetName equals layerName
				// wins.
				if (Layer == null)
				{
					//try to find the layer by other rules
					for (int layer = 0; layer < DataSource.GetLayerCount(); ++layer)
					{
						Layer l = DataSource.GetLayerByIndex(layer);
						if (l != null)
						{
							if (l.GetName() == layerName)
							{
								Layer = l;
								break;
							}
						}
					}
				}
			}
				if (Layer == null)
				{
					throw new Exception(
						String.Format(CultureInfo.CurrentCulture, Localization.L._("Shape_CouldNotOpenFile")
						, connectionString));
				}
    }

		#region Public Methods
		/// <summary>
		/// Returns one LayerAttribute per field, in the layer definition's field order. Each name
		/// goes through LayerAttribute's XML-encoding setter. A field type with no mapping makes
		/// the whole call throw NotSupportedException rather than skip that field.
		/// </summary>
		public List<LayerAttribute> GetAttributes()
    {
      List<LayerAttribute> attributes = new List<LayerAttribute>();
      using (FeatureDefn layerDefinition = Layer.GetLayerDefn())
      {
				for (int attributeIndex = 0; attributeIndex < layerDefinition.GetFieldCount(); ++attributeIndex)
				{
					using (FieldDefn attribute = layerDefinition.GetFieldDefn(attributeIndex))
					{
  					LayerAttribute layerAttribute = new LayerAttribute();
  					layerAttribute.Name = attribute.GetName();
  					layerAttribute.Type = FieldTypeToLayerAttributeType(attribute.GetFieldType());
  					attributes.Add(layerAttribute);
					}
				}
      }

      return attributes;
    }

		/// <summary>
		/// Asks the layer for the OGR "StringsAsUTF8" capability, which tells whether string fields
		/// come back as UTF-8.
		/// </summary>
		public bool TestUTF8Capability()
		{
      return Layer.TestCapability("StringsAsUTF8");
		}
    /// <summary>
    /// Date, time and date-time map to Date. 32- and 64-bit integers map to Integer, real maps to
    /// Double, and string, wide string and binary map to String. Any other OGR type, such as a list
    /// type, throws.
    /// </summary>
    private static LayerAttributeType FieldTypeToLayerAttributeType(FieldType type)
    {
      switch (type)
      {
        case FieldType.OFTDate :
        case FieldType.OFTTime :
        case FieldType.OFTDateTime :
          return LayerAttributeType.Date;
        
        case FieldType.OFTInteger :
        case FieldType.OFTInteger64 :
          return LayerAttributeType.Integer;
        
        case FieldType.OFTReal :
          return LayerAttributeType.Double;
        
        case FieldType.OFTString :
        case FieldType.OFTWideString :
        case FieldType.OFTBinary :
          return LayerAttributeType.String;
        
        default :
          throw new NotSupportedException(
						string.Format(CultureInfo.CurrentCulture, Localization.L._("Shape_AttributeTypeNotSupported"), type));
      }
    }

    /// <summary>
    /// Corners are handed to LayerBlock as (MinX, MaxY, MaxX, MinY), top-left then bottom-right.
    /// The overload without a lat/lon flag is used, so IsLatLon is later inferred from the
    /// coordinate ranges.
    /// </summary>
    public LayerBlock GetBoundingBox()
    {
      using (Envelope extent = new Envelope())
      {
				// GeoPackage sources under 104857600 bytes get their extent from one SQL
				// aggregate. Larger sources, other drivers, or a failed query use Layer.GetExtent.
				if(DataSource.GetDriver().name == "GPKG" && SourceSize < 104857600) // maximum size for calculating extent is 100MB
				{
					try
					{
						string layerName = SFSDataItemDatabase.GetStringEncodedAs(Layer.GetName(), Encoding.UTF8, Encoding.Default, true);
						string geomColumnName = Layer.GetGeometryColumn();
						// Both identifiers are double-quoted, with embedded quotes doubled so each
						// stays one SQL identifier. For example, a column named my"geom becomes
						// "my""geom". Null or empty geometries are excluded so they cannot pull
						// the minimum toward zero.
						string sql = string.Format("SELECT MIN(ST_MinX(\"{0}\")), MIN(ST_MinY(\"{0}\")), MAX(ST_MaxX(\"{0}\")), MAX(ST_MaxY(\"{0}\")) FROM \"{1}\" WHERE \"{0}\" IS NOT NULL AND NOT ST_IsEmpty(\"{0}\")",
							(geomColumnName ?? "").Replace("\"", "\"\""), (layerName ?? "").Replace("\"", "\"\""));
						// Zeroed first so that a missing result set, a missing row or a missing
						// column leaves 0 in that corner.
						extent.MinX = extent.MinY = extent.MaxX = extent.MaxY = 0;
						var res = this.DataSource.ExecuteSQL(sql, null, null);
						if(res != null)
						{
							using(var f = res.GetNextFeature())
							{
								if(f != null)
								{
									FieldDefn def = f.GetFieldDefnRef(0);
									if(def != null)
									{
										extent.MinX = f.GetFieldAsDouble(def.GetNameRef());
									}
									def = f.GetFieldDefnRef(1);
									if(def != null)
									{
										extent.MinY = f.GetFieldAsDouble(def.GetNameRef());
									}
									def = f.GetFieldDefnRef(2);
									if(def != null)
									{
										extent.MaxX = f.GetFieldAsDouble(def.GetNameRef());
									}
									def = f.GetFieldDefnRef(3);
									if(def != null)
									{
										extent.MaxY = f.GetFieldAsDouble(def.GetNameRef());
									}
								}
							}
						}
						// The result set must be handed back to the data source that produced it
						// before the block is returned.
						DataSource.ReleaseResultSet(res);
						return new LayerBlock(extent.MinX, extent.MaxY, extent.MaxX, extent.MinY);
					}
					catch(Exception ex)
					{
						// The error is only logged, and control falls through to the driver extent
						// below, which overwrites the zeroed envelope.
						Logger.Error("Failed to execute query on GeoPackage", ex);
					}
				}
				//default calculation
				Layer.GetExtent(extent,1);
        // A force value of 1 lets the driver scan all features when it has no stored extent, which
        // can be slow on large sources.
        return new LayerBlock(extent.MinX, extent.MaxY, extent.MaxX, extent.MinY);
      }
    }

    /// <summary>
    /// Returns the layer's LayerType. The type declared in the layer definition is used unless it
    /// is undetermined, in which case the geometry of the first feature decides.
    /// </summary>
    public LayerType GetLayerType()
    {
      using (FeatureDefn layerDefinition = Layer.GetLayerDefn())
      {
        wkbGeometryType gdalGeometry;
        // XLSX layers are treated as Point25D, so they map to LayerType.Point.
        if (this.DataSource.GetDriver().name == "XLSX")
        {
          // In Excel the layer is always GeomType wkbNone, it must be parsed from items
          gdalGeometry = wkbGeometryType.wkbPoint25D;
        }
        else
        {
          gdalGeometry = layerDefinition.GetGeomType();
        }

				// Enum values at or below wkbUnknown, and the raw value 3000, are resolved from
				// the first feature's geometry. If the layer has no features, the declared value
				// goes on to GetGeometryType, which throws for unmapped types.
				if (gdalGeometry <= wkbGeometryType.wkbUnknown || (int)gdalGeometry == 3000)
				{
          // Rewinds the read cursor so the first feature is the one read. The cursor is left one
          // feature further on afterward.
          Layer.ResetReading();
          using (Feature feature = Layer.GetNextFeature())
          {
						if (feature != null)
            {
              using (Geometry geometry = feature.GetGeometryRef())
				      {
  							gdalGeometry = geometry.GetGeometryType();
						  }
            }
          }
				}
				return GetGeometryType(gdalGeometry);
			}
    }

    /// <summary>
    /// Plain, 25D and ZM variants of one kind collapse to a single LayerType. Any value not listed,
    /// such as wkbNone or wkbUnknown, throws NotSupportedException.
    /// </summary>
    private LayerType GetGeometryType(wkbGeometryType gdalGeometry)
    {
      switch (gdalGeometry)
      {
				case wkbGeometryType.wkbPoint:
				case wkbGeometryType.wkbPoint25D:
				case wkbGeometryType.wkbPointZM:
            return LayerType.Point;
        case wkbGeometryType.wkbMultiPoint:
        case wkbGeometryType.wkbMultiPoint25D:
            return LayerType.Multipoint;
        case wkbGeometryType.wkbLineString:
        case wkbGeometryType.wkbLineString25D:
        case wkbGeometryType.wkbLineStringZM:
						return LayerType.Line;
        case wkbGeometryType.wkbMultiLineString:
        case wkbGeometryType.wkbMultiLineString25D:
        case wkbGeometryType.wkbMultiLineStringZM:
            return LayerType.Multiline;
        case wkbGeometryType.wkbPolygon:
        case wkbGeometryType.wkbPolygon25D:
        case wkbGeometryType.wkbPolygonZM:
						return LayerType.Polygon;
        case wkbGeometryType.wkbMultiPolygon:
        case wkbGeometryType.wkbMultiPolygon25D:
        case wkbGeometryType.wkbMultiPolygonZM:
            return LayerType.Multipolygon;
        case wkbGeometryType.wkbGeometryCollection:
        case wkbGeometryType.wkbGeometryCollection25D:
            return LayerType.Collection;
        default:
            throw new NotSupportedException(
						string.Format(CultureInfo.CurrentCulture, Localization.L._("Shape_GeometryTypeNotSupported"), gdalGeometry));
      }
    }

    /// <summary>
    /// Always returns exactly one entry. With a layer spatial reference, its pretty WKT is
    /// converted to an authority code. Without one, defaultWKT is used unless it is null or "-1",
    /// and otherwise "EPSG:1" is returned.
    /// </summary>
    public List<string> GetSupportedSRSList(string defaultWKT = null)
    {
      using (OSGeo.OSR.SpatialReference spatialReference = Layer.GetSpatialRef())
      {
        if (spatialReference == null)
				{
					// "-1" is handled like a missing default rather than passed on for parsing.
					if (defaultWKT != null && defaultWKT != "-1")
					{
						return new List<string>() { GetProjecitonAuthorityNameAndCode(defaultWKT) };
					}
          return new List<string>() { "EPSG:1" };
				}
				string wkt = string.Empty;
				spatialReference.ExportToPrettyWkt(out wkt, 0);
				return new List<string>() { GetProjecitonAuthorityNameAndCode(wkt) };
      }
    }

		/// <summary>
		/// Returns null when the layer has no spatial reference, when the exported WKT is empty, or
		/// when any step throws.
		/// </summary>
		public string GetWellKnowText()
    {
			try
			{
				using (OSGeo.OSR.SpatialReference spatialReference = Layer.GetSpatialRef())
				{
					if (spatialReference == null)
						return null;
					string wkt = string.Empty;
					spatialReference.ExportToPrettyWkt(out wkt, 0);
					return string.IsNullOrEmpty(wkt) ? null : wkt;
				}
			}
			catch 
			{
				return null;
			}
    }

    public string GetFIDColumn()
    {
      return this.Layer.GetFIDColumn();
    }

    public string GetGeometryColumn()
    {
      return this.Layer.GetGeometryColumn();
    }

    /// <summary>
    /// Both properties are nulled at the end, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
      if (Layer != null)
				Layer.Dispose();
      if (DataSource != null)
      {
        if (Layer != null)
          DataSource.ReleaseResultSet(Layer);
        DataSource.Dispose();
      }
      Layer = null;
      DataSource = null;
    }
		#endregion Public Methods

		/// <summary>
		/// Cases are tried in order. A trimmed "-1" gives "EPSG:1". A bare integer gives "EPSG:"
		/// plus that number. An "epsg:" prefix in any case gives "EPSG:" plus the rest verbatim.
		/// Anything else is parsed as WKT and identified through OSR, and any failure there gives
		/// "EPSG:1".
		/// </summary>
		public static string GetProjecitonAuthorityNameAndCode(string wkt)
		{
			if (wkt != null && wkt.Trim() == "-1")
				return "EPSG:1";
			int value = 0;
			// NumberStyles.Number accepts surrounding spaces and thousands separators. For
			// example, " 4,326 " parses to 4326 and returns "EPSG:4326".
			if(int.TryParse((wkt ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
			{
				return "EPSG:" + value.ToString();
			}
			// The captured group takes everything after the colon unchanged, so "epsg : 3857"
			// returns "EPSG:3857".
			Match m = Regex.Match(wkt ?? "", @"^\s*epsg\s*:\s*(.+)",RegexOptions.IgnoreCase);
			if(m.Success)
			{
				return "EPSG:" + m.Groups[1].Value;
			}
			try
			{
				string source = wkt ?? "";
				string stripped = StripVerical(source);
				// StripVerical returns the input unchanged on failure. An empty stripped result
				// falls back to the original text.
				using (OSGeo.OSR.SpatialReference sr = new OSGeo.OSR.SpatialReference(stripped != "" ? stripped : source))
				{
					sr.AutoIdentifyEPSG();
					string name = sr.GetAuthorityName(null);
					string code = sr.GetAuthorityCode(null);
					if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(code))
					{
						return sr.GetAuthorityName(null) + ":" + sr.GetAuthorityCode(null);
					}
					return "EPSG:1";
				}
			}
			catch
			{
				return "EPSG:1";
			}
		}
		/// <summary>
		/// Converts the WKT through UIBase.Projection and returns its StripVertical output. Any
		/// exception returns the input text unchanged.
		/// </summary>
		public static string StripVerical(string wkt)
		{
			try
			{
				Projection proj = new Projection(wkt);
				return proj.StripVertical();
			}
			catch
			{
				return wkt;
			}
		}

    #region Edit operations - INTERNAL USE ONLY - called from DataItemDataSource
		/// <summary>
		/// These three transaction calls delegate straight to the OGR layer. The edit methods below
		/// rely on the caller bracketing them.
		/// </summary>
		internal void BeginTransaction()
    {
      Layer.StartTransaction();
    }

    internal void CommitTransaction()
    {
      Layer.CommitTransaction();
    }

    internal void RollbackTransaction()
    {
      Layer.RollbackTransaction();
    }

    /// <summary>
    /// Feature ids come from the criterion's catalog query text, and every "id = n" match is
    /// handled in turn. For example, "id=5 OR ID = 7" updates features 5 and 7. The count covers
    /// only SetFeature calls that return 0, OGR's success code.
    /// </summary>
    internal int Update(List<LayerAttribute> attributes, Dictionary<string, string> propertiesToUpdate, AbstractCriterion criterion, List<LayerBlock> affectedBlocks)
    {
      string condition = criterion.GetCatalogQuery();
      // The match is case-insensitive. Group 2 holds the digits passed to Int64.Parse.
      var matches = Regex.Matches(condition, @"(id)\s*\=\s*(\d+)", RegexOptions.IgnoreCase);
      if (matches.Count == 0)
        throw new Exception("Cannot parse id value to delete: " + condition);
      int updates = 0;
      foreach (Match match in matches)
      { 
        using (var envelope = new Envelope())
        {
          Geometry geomProp = null;
          var id = Int64.Parse(match.Groups[2].Value);
          var feature = this.Layer.GetFeature(id);

          // A key equal to "geom" in any case is read as GML and replaces the feature geometry.
          // Every other key is written as a string field of that name.
          foreach (var propName in propertiesToUpdate.Keys)
          {
            if (propName.ToLower() == "geom")
            {
              geomProp = OSGeo.OGR.Ogr.CreateGeometryFromGML(propertiesToUpdate[propName]);
              feature.SetGeometryDirectly(geomProp);
            }
            else
              feature.SetField(propName, propertiesToUpdate[propName]);
          }

          geomProp = feature.GetGeometryRef();
          geomProp.GetEnvelope(envelope);
            
          // When an authority code exists but does not parse as an integer, the layer is treated
          // as 4326. With no spatial reference, epsg stays 0. The block is flagged lat/lon only
          // for 4326: a code of "3857" gives false, and a null code gives true.
          var sr = this.Layer.GetSpatialRef();
          int epsg = 0;
          if (sr != null)
          {
            sr.AutoIdentifyEPSG();
            var srs =sr.GetAuthorityCode(null);
            if (!int.TryParse(srs==null ? "" : srs, out epsg))
             epsg = 4326;            
          }
          var newBlock = new LayerBlock(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY, epsg == 4326);
          affectedBlocks.Add(newBlock);
          // The block has already been added, so affectedBlocks also lists features whose write
          // failed.
          if (this.Layer.SetFeature(feature) == 0)
            updates++;
        }
      }
      return updates;
    }

    /// <summary>
    /// Uses the same id extraction and counting as Update, but removes each matched feature instead
    /// of rewriting it.
    /// </summary>
    internal int Delete(List<LayerAttribute> attributes, AbstractCriterion criterion, List<LayerBlock> affectedBlocks)
    {
      string condition = criterion.GetCatalogQuery();
      var matches = Regex.Matches(condition, @"(id)\s*\=\s*(\d+)", RegexOptions.IgnoreCase);
      if (matches.Count == 0)
        throw new Exception("Cannot parse id value to delete: " + condition);
      int deletes = 0;
      foreach (Match match in matches)
      { 
        using (var envelope = new Envelope())
        {
          var id = Int64.Parse(match.Groups[2].Value);
          // The envelope is read from the stored geometry before DeleteFeature, because the
          // feature cannot be fetched once it is gone.
          this.Layer.GetFeature(id).GetGeometryRef().GetEnvelope(envelope);
          var sr = this.Layer.GetSpatialRef();
          int epsg = 0;
          if (sr != null)
          {
            sr.AutoIdentifyEPSG();
            var srs = sr.GetAuthorityCode(null);
            if (!int.TryParse(srs == null ? "" : srs, out epsg))
            epsg = 4326;            
          }
          var newBlock = new LayerBlock(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY, epsg  == 4326);
          affectedBlocks.Add(newBlock);
          if (this.Layer.DeleteFeature(id) == 0)
            deletes++;
        }
      }
      return deletes;
    }

    /// <summary>
    /// Builds a new feature on the layer's definition and fills it the same way Update does. Its
    /// envelope goes into affectedBlocks before the feature is created.
    /// </summary>
    internal string Insert(List<LayerAttribute> attributes, Dictionary<string, string> properties, List<LayerBlock> affectedBlocks)
    {
      // Build the OGR Feature
      var featureToInsert = new Feature(this.Layer.GetLayerDefn());
      foreach (var propName in properties.Keys)
      {
        if (propName.ToLower() == "geom")
        {
          var oGeom = OSGeo.OGR.Ogr.CreateGeometryFromGML(properties[propName]);
          featureToInsert.SetGeometryDirectly(oGeom);
        }
        else
          featureToInsert.SetField(propName, properties[propName]);
      }

      using (var envelope = new Envelope())
      {
        featureToInsert.GetGeometryRef().GetEnvelope(envelope);
        var sr = this.Layer.GetSpatialRef();
        int epsg = 0;
        if (sr != null)
        {
          sr.AutoIdentifyEPSG();
          var srs = sr.GetAuthorityCode(null);
          if (!int.TryParse(srs == null ? "" : srs, out epsg))
            epsg = 4326;            
        }
        var newBlock = new LayerBlock(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY, epsg == 4326);
        affectedBlocks.Add(newBlock);
      }
      // CreateFeature is called before reading the FID, because the driver assigns the id during
      // creation.
      this.Layer.CreateFeature(featureToInsert).ToString();
      return featureToInsert.GetFID().ToString();
    }

    #endregion Edit operations - INTERNAL USE ONLY - called from shared DataItemDataSource
    /// <summary>
    /// Returns the envelope of a GML geometry, with lat/lon inferred from its coordinates. Any
    /// parse or envelope failure returns null.
    /// </summary>
    public static LayerBlock ParseLayerBlockFromGML(string geometryGML)
    {
      try
      {
      using (var envelope = new Envelope())
      {
        var geom = OSGeo.OGR.Ogr.CreateGeometryFromGML(geometryGML);
        geom.GetEnvelope(envelope);
        return new LayerBlock(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
      }
      }
      catch
      {
        return null;
      }
    }
  }
}
