/*
 * Reads a vector layer from an OGR data source and reports its extent, geometry kind, projection
 * and feature count, and builds a 256-pixel preview image of it. OpenCore opens the source
 * read-only and selects layer 0. SetLayerByIndex can swap the shared _layer, and every property
 * and preview reads from that field, so OpenCore must run first. CloseCore releases both handles.
 * The static constructor prepares PATH and GDAL registration once. BuildPreview first rasterizes
 * the layer through GDAL into a temporary GeoTIFF, then draws each feature over that bitmap with
 * GDI+ using the same georeferencing.
 */
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using LanriDor;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using Region = Catalog.Model.Region;
using Catalog.Model;
using Catalog.TBImports;

namespace Catalog.Importer
{
   internal class GDALSourceAdapter : SourceAdapter
   {
      /// <summary>
      /// Set by OpenCore and cleared by CloseCore; _layer is the one layer every member reads,
      /// taken from _dataSource by index.
      /// </summary>
      private DataSource _dataSource;
      private Layer _layer;

      /// <summary>
      /// Runs once, before the class is first used. It prepends CatalogSettings.PlugsPath to the
      /// process-level PATH so native libraries there can be found, creates and disposes a
      /// ProjectionWrapper, then calls NativeHelper.RegisterGDAL. Machine and user PATH values are
      /// left unchanged.
      /// </summary>
      static GDALSourceAdapter()
      {
         string pathVar = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
         Environment.SetEnvironmentVariable("PATH", CatalogSettings.PlugsPath + ";" + pathVar, EnvironmentVariableTarget.Process);
         using (new ProjectionWrapper()) { }
         NativeHelper.RegisterGDAL();
      }

      public GDALSourceAdapter()
         : base(SpatialItemType.Feature)
      {
      }

      public override Region BoundingBox
      {
         get
         {
            using (Envelope envelope = new Envelope())
            {
               // GeoPackage layers get their bounds from one SQL aggregate over the geometry
               // column; any exception is logged, and control falls through to the generic
               // GetExtent path below.
               if (_dataSource.GetDriver().name == "GPKG")
               {
                  // Optimized bounds computation for GeoPackage layer
                  try
                  {
                     // Identifiers are wrapped in double quotes, so any embedded double quote is
                     // doubled: a layer named a"b becomes "a""b" in the SQL. The variable fid
                     // holds the geometry column name.
                     string layer = _layer.GetName()?.Replace("\"", "\"\"");
                     string fid = _layer.GetGeometryColumn()?.Replace("\"", "\"\"");
                     string sql = string.Format("SELECT MIN(ST_MinX(\"{0}\")), MIN(ST_MinY(\"{0}\")), MAX(ST_MaxX(\"{0}\")), MAX(ST_MaxY(\"{0}\")) FROM \"{1}\" WHERE \"{0}\" IS NOT NULL AND NOT ST_IsEmpty(\"{0}\")", fid, layer);
                     // Zeroing first means that a null result set, no row, or a missing column
                     // leaves that coordinate at 0 in the returned Region.
                     envelope.MinY = envelope.MinX = envelope.MaxY = envelope.MaxX = 0D;
                     Layer res = _dataSource.ExecuteSQL(sql, null, null);
                     if (res != null)
                     {
                        using (var feature = res.GetNextFeature())
                        {
                           if (feature != null)
                           {
                              // Columns are read by index in SELECT order: 0 min X, 1 min Y, 2 max
                              // X, 3 max Y.
                              FieldDefn fieldDefn = feature.GetFieldDefnRef(0);
                              if (fieldDefn != null)
                                 envelope.MinX = feature.GetFieldAsDouble(fieldDefn.GetNameRef());
                              fieldDefn = feature.GetFieldDefnRef(1);
                              if (fieldDefn != null)
                                 envelope.MinY = feature.GetFieldAsDouble(fieldDefn.GetNameRef());
                              fieldDefn = feature.GetFieldDefnRef(2);
                              if (fieldDefn != null)
                                 envelope.MaxX = feature.GetFieldAsDouble(fieldDefn.GetNameRef());
                              fieldDefn = feature.GetFieldDefnRef(3);
                              if (fieldDefn != null)
                                 envelope.MaxY = feature.GetFieldAsDouble(fieldDefn.GetNameRef());
                           }
                        }
                     }
                     // The layer returned by ExecuteSQL is handed back through ReleaseResultSet;
                     // this call runs even when res is null.
                     _dataSource.ReleaseResultSet(res);

                     // Arguments go min X, max Y, max X, min Y, the same order used by every
                     // Region built in this file.
                     return new Region(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
                  }
                  catch (Exception ex)
                  {
                     Logger.Error("Failed to execute query on GeoPackage", ex);
                  }
               }

               // Force flag 1 lets OGR scan the features when the driver has no cheap extent; a
               // nonzero OGRErr result is reported as a null region.
               if (_layer.GetExtent(envelope, 1) != 0)
                  return null;

               return new Region(envelope.MinX, envelope.MaxY, envelope.MaxX, envelope.MinY);
            }
         }
      }

      public override SpatialItemType Type
      {
         get
         {
            using (FeatureDefn featureDefn = _layer.GetLayerDefn())
            {
               // Determine the type for `format` dependent layers
               // Exceptions, unhandled or raised, indicate the layer has no feature objects
               wkbGeometryType type = featureDefn.GetGeomType();
               try
               {
                  // When the layer definition gives no usable type (wkbUnknown, the raw value
                  // 3000, or zero or below), the first feature's geometry decides. ResetReading
                  // moves the layer cursor to the start, and this read leaves it one feature
                  // further on.
                  if (
                     type == wkbGeometryType.wkbUnknown ||
                     (int)type == 3000 ||
                     (int)type <= 0)
                  {
                     _layer.ResetReading();
                     using (var feature = _layer.GetNextFeature())
                     using (var geometry = feature.GetGeometryRef())
                         type = geometry.GetGeometryType();
                  }
               }
               catch { }
               // 2.5D and multi variants map to the same category; any other type, such as a
               // geometry collection or a type still unknown after probing, becomes
               // FeatureComplex.
               switch (type)
               {
                  case wkbGeometryType.wkbPolygon25D:
                  case wkbGeometryType.wkbMultiPolygon25D:
                  case wkbGeometryType.wkbPolygon:
                  case wkbGeometryType.wkbMultiPolygon:
                     return SpatialItemType.FeaturePolygon;
                  
                  case wkbGeometryType.wkbLineString25D:
                  case wkbGeometryType.wkbMultiLineString25D:
                  case wkbGeometryType.wkbLineString:
                  case wkbGeometryType.wkbMultiLineString:
                     return SpatialItemType.FeatureLine;
                  
                  case wkbGeometryType.wkbPoint:
                  case wkbGeometryType.wkbPoint25D:
                  case wkbGeometryType.wkbMultiPoint25D:
                  case wkbGeometryType.wkbMultiPoint:
                     return SpatialItemType.FeaturePoint;
                  
                  default:
                     return SpatialItemType.FeatureComplex;
               }
            }
         }
      }

      public override string Description
      {
         get
         {
            return string.Empty;
         }
      }

      public override string ProjectionWellKnownText
      {
         get
         {
            // Exports the WKT with no options; a layer without a spatial reference gives an empty
            // string. The handle is disposed either way.
            using (var spatialReference = _layer.GetSpatialRef())
            {
               if (spatialReference != null)
               {
                  string wkt = string.Empty;
                  spatialReference.ExportToWkt(out wkt, new string[0]);
                  return wkt;
               }
            }
            return string.Empty;
         }
      }

      /// <summary>
      /// A vector layer has no pixel grid, so resolution, size and the monochrome flag are fixed
      /// values.
      /// </summary>
      public override double UppX { get { return 0; } }

      public override double UppY { get { return 0; } }

      public override bool IsMonochrome { get { return false; } }

      public override long Width { get { return 0; } }

      public override long Height { get { return 0; } }

      /// <summary>
      /// Update flag 0 opens read-only. A null data source raises a localized exception and leaves
      /// _layer unset.
      /// </summary>
      protected override void OpenCore(string path)
      {
         this._dataSource = Ogr.Open(path, 0);
         if (this._dataSource == null)
         {
            throw new Exception(Localization.L._("Import_CanNotOpenFile"));
         }
         this._layer = this._dataSource.GetLayerByIndex(0);
      }

      /// <summary>
      /// Valid indexes for SetLayerByIndex run from 0 to this count minus 1.
      /// </summary>
      public int GetLayerCount()
      {
         return _dataSource.GetLayerCount();
      }

      /// <summary>
      /// Force flag 1 lets OGR count by scanning when no fast count exists; any exception,
      /// including one from a null layer, yields 0.
      /// </summary>
      public long GetFeatureCount()
      {
         try
         {
            return _layer.GetFeatureCount(1);
         }
         catch
         {
            return 0;
         }
      }

      /// <summary>
      /// Changes the layer that all properties, counts and previews read from afterwards.
      /// </summary>
      public void SetLayerByIndex(int i)
      {
         this._layer = _dataSource.GetLayerByIndex(i);
      }

      public string GetLayerName()
      {
         return _layer.GetName();
      }

      /// <summary>
      /// Disposes the layer before the data source it came from, then clears both fields so a
      /// second call does nothing.
      /// </summary>
      protected override void CloseCore()
      {
         if (this._layer != null)
         {
            this._layer.Dispose();
         }

         if (_dataSource != null)
         {
            this._dataSource.Dispose();
         }

         this._layer = null;
         this._dataSource = null;
      }

      public override Image BuildPreview()
      {
         Bitmap bmp = BuildPreviewUsingGDAL();

         // Calculate the transform based on the extent of the layer
         double[] transform;
         using (Envelope envelope = new Envelope())
         {
            _layer.GetExtent(envelope, 1);
            // One pixel size is used on both axes: the larger of width/256 and height/256. This
            // keeps the aspect ratio and fits the whole extent. For an extent 1000 wide and 500
            // tall, dx = 3.90625 and height/256 = 1.953125, so dy = 3.90625 and the data fills the
            // top 128 rows.
            double dx = (envelope.MaxX - envelope.MinX) / 256;
            double dy = Math.Max((envelope.MaxY - envelope.MinY) / 256, dx);
            // GDAL geotransform layout: origin X, pixel width, rotation, origin Y, rotation,
            // negative pixel height. It matches the one BuildPreviewUsingGDAL writes, so both
            // drawings line up.
            transform = new double[] { envelope.MinX, dy, 0, envelope.MaxY, 0, -dy };
         }

         // Draw the individual features using GDI+
         _layer.ResetReading();
         using (Graphics g = Graphics.FromImage(bmp))
         {
            // Stops when GetNextFeature returns null. Features without geometry are skipped, and
            // the using block disposes each feature even on continue or break.
            while (true)
            {
               using (Feature feature = _layer.GetNextFeature())
               {
                  if (feature == null)
                     break;

                  using (Geometry geom = feature.GetGeometryRef())
                  {
                     if (geom == null)
                        continue;
                     wkbGeometryType type = geom.GetGeometryType();
                     switch (type)
                     {
                        case wkbGeometryType.wkbPoint25D:
                        case wkbGeometryType.wkbPoint:
                        case wkbGeometryType.wkbMultiPoint25D:
                        case wkbGeometryType.wkbMultiPoint:
                           // Each point becomes a 2 by 2 square centred on it; a multipoint
                           // reaches the callback as one single-point list per member through
                           // Draw's recursion.
                           Draw(geom, transform, (List<PointF> points) =>
                           {
                              // Pen too small, so use FillRectangle
                              if (points.Count >= 1)
                                 g.FillRectangle(Brushes.Blue, points[0].X - 1, points[0].Y - 1, 2, 2);
                           });
                           break;
                        case wkbGeometryType.wkbLineString25D:
                        case wkbGeometryType.wkbLineString:
                        case wkbGeometryType.wkbMultiLineString25D:
                        case wkbGeometryType.wkbMultiLineString:
                           // Each line string, including each member of a multi line, is drawn as
                           // a polyline; lists under two points are ignored.
                           Draw(geom, transform, (List<PointF> points) =>
                           {
                              if (points.Count >= 2)
                                 g.DrawLines(Pens.Blue, points.ToArray());
                           });
                           break;
                        case wkbGeometryType.wkbMultiPolygon25D:
                        case wkbGeometryType.wkbMultiPolygon:
                        default:
                           // Polygons, multipolygons and all other types are drawn in two full
                           // passes. Every ring of three or more points is filled blue first, then
                           // every ring is outlined in black, so outlines sit above all fills.
                           Draw(geom, transform, (List<PointF> points) =>
                           {
                              if (points.Count >= 3)
                                 g.FillPolygon(Brushes.Blue, points.ToArray());
                           });
                           Draw(geom, transform, (List<PointF> points) =>
                           {
                              if (points.Count >= 2)
                                 g.DrawLines(Pens.Black, points.ToArray());
                           });
                           break;
                     }
                  }
               }
            }
         }

         return bmp;
      }

      /// <summary>
      /// Walks the geometry tree depth-first. Child geometries (polygon rings, members of multi
      /// geometries) are drawn first by recursive calls, then this geometry's own vertices are
      /// mapped to pixels and passed to drawFunction. Container geometries have no vertices of
      /// their own, so they pass an empty list, which every callback here ignores.
      /// </summary>
      private void Draw(Geometry geom, double[] transform, Action<List<PointF>> drawFunction)
      {
         List<PointF> points = new List<PointF>();
         double[] point2D = new double[2];

         for (int n = 0; n < geom.GetGeometryCount(); n++)
         {
            using (var nth = geom.GetGeometryRef(n))
            {
               Draw(nth, transform, drawFunction);
            }
         }

         for (int j = 0; j < geom.GetPointCount(); j++)
         {
            geom.GetPoint_2D(j, point2D);

            // Inverse of the north-up geotransform: px = (x - originX) / pixelWidth, py = (y -
            // originY) / (-pixelHeight). With origin (0, 1000) and dy = 3.90625, the point (500,
            // 750) maps to (128, 64).
            double px = (point2D[0] - transform[0]) / transform[1];
            double py = (point2D[1] - transform[3]) / transform[5];

            points.Add(new PointF((float)px, (float)py));
         }

         drawFunction(points);
      }

      #region Preview Generation

      /// <summary>
      /// Creates a 256 by 256, four-band byte GeoTIFF at a temporary path and georeferences it like
      /// BuildPreview. It then burns every feature into it, loads the file into a new Bitmap and
      /// deletes the file.
      /// </summary>
      private Bitmap BuildPreviewUsingGDAL()
      {
         // GetTempFileName creates an empty file, which the GTiff driver's Create then writes
         // over.
         var tempPath = System.IO.Path.GetTempFileName();

         Bitmap result;
         using (OSGeo.OSR.SpatialReference spatialReference = _layer.GetSpatialRef())
         using (Envelope envelope = new Envelope())
         {
            _layer.GetExtent(envelope, 1);
            double dx = (envelope.MaxX - envelope.MinX) / 256;
            double dy = Math.Max((envelope.MaxY - envelope.MinY) / 256, dx);

            using (var ds = OSGeo.GDAL.Gdal.GetDriverByName("GTiff").Create(tempPath, 256, 256, 4, DataType.GDT_Byte, null))
            {
               ds.SetGeoTransform(new double[] { envelope.MinX, dy, 0, envelope.MaxY, 0, -dy });

               if (spatialReference != null)
               {
                  string wkt = null;
                  spatialReference.ExportToWkt(out wkt, new string[0]);
                  ds.SetProjection(wkt);
               }
               else
               {
                  // A layer with no spatial reference gets an arbitrary local coordinate system
                  // instead.
                  ds.SetProjection("LOCAL_CS[\"arbitrary\"]");
               }

               int[] bandList = new int[] { 1, 2, 3, 4 };
               double[] colorA = new double[] { 255, 0, 0, 255 };
               // Burn values 255, 0, 0, 255 go into bands 1 to 4 respectively for each pixel a
               // feature touches.
               OSGeo.GDAL.Gdal.RasterizeLayer(ds, bandList.Length, bandList, _layer, IntPtr.Zero, IntPtr.Zero, colorA.Length, colorA, null, null, null);
            }
         }

         // The GDAL dataset was disposed at the end of its using block, which flushes it to disk
         // before Image.FromFile reads it. The loaded image is copied into a new Bitmap and
         // disposed, so GDI+ releases its lock on the file before File.Delete.
         result = new Bitmap(256, 256);
         using (Image temp = Image.FromFile(tempPath))
         {
            using (Graphics gfx = Graphics.FromImage(result))
            {
               gfx.DrawImage(temp, 0, 0);
            }
         }

         System.IO.File.Delete(tempPath);
         return result;
      }

      #endregion
   }
}
