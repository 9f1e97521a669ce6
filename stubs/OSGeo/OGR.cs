// Stand-in: a replacement of the GDAL/OGR .NET bindings (OSGeo.OGR), with only the members that
// this project calls, doing the work through the GDAL C library. Enum values are GDAL's own.
using System;
using System.Runtime.InteropServices;
using OSGeo.OSR;

namespace OSGeo.OGR
{
    /// <summary>OGRwkbGeometryType; the 2.5D values carry the 0x80000000 flag.</summary>
    public enum wkbGeometryType
    {
        wkbUnknown = 0,
        wkbPoint = 1,
        wkbLineString = 2,
        wkbPolygon = 3,
        wkbMultiPoint = 4,
        wkbMultiLineString = 5,
        wkbMultiPolygon = 6,
        wkbGeometryCollection = 7,
        wkbNone = 100,
        wkbLinearRing = 101,
        /// <summary>
        /// Only these values are named in this stub. GDAL also names the measured types (2001 to
        /// 2007) and the curve types. GetGeomType and GetGeometryType cast such a code through as a
        /// number with no name.
        /// </summary>
        wkbPointZM = 3001,
        wkbLineStringZM = 3002,
        wkbPolygonZM = 3003,
        wkbMultiPointZM = 3004,
        wkbMultiLineStringZM = 3005,
        wkbMultiPolygonZM = 3006,
        wkbGeometryCollectionZM = 3007,
        wkbPoint25D = unchecked((int)0x80000001),
        wkbLineString25D = unchecked((int)0x80000002),
        wkbPolygon25D = unchecked((int)0x80000003),
        wkbMultiPoint25D = unchecked((int)0x80000004),
        wkbMultiLineString25D = unchecked((int)0x80000005),
        wkbMultiPolygon25D = unchecked((int)0x80000006),
        wkbGeometryCollection25D = unchecked((int)0x80000007),
    }

    /// <summary>OGRFieldType.</summary>
    public enum FieldType
    {
        OFTInteger = 0,
        OFTIntegerList = 1,
        OFTReal = 2,
        OFTRealList = 3,
        OFTString = 4,
        OFTStringList = 5,
        OFTWideString = 6,
        OFTWideStringList = 7,
        OFTBinary = 8,
        OFTDate = 9,
        OFTTime = 10,
        OFTDateTime = 11,
        OFTInteger64 = 12,
        OFTInteger64List = 13,
    }

    /// <summary>OGREnvelope.</summary>
    public class Envelope : IDisposable
    {
        public double MinX;
        public double MaxX;
        public double MinY;
        public double MaxY;

        /// <summary>
        /// In this stub Dispose does nothing, because the four fields are plain managed doubles.
        /// The bindings' Envelope wraps native memory, and Dispose frees it there.
        /// </summary>
        public void Dispose()
        {
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OGREnvelope
    {
        public double MinX, MaxX, MinY, MaxY;
    }

    public static class Ogr
    {
        static Ogr()
        {
            GdalLibrary.Init();
        }

        public static void RegisterAll()
        {
            OGRRegisterAll();
        }

        public static int GetDriverCount()
        {
            return OGRGetDriverCount();
        }

        public static DataSource Open(string utf8_path, int update)
        {
            IntPtr h = OGROpen(utf8_path, update, IntPtr.Zero);
            return h == IntPtr.Zero ? null : new DataSource(h);
        }

        public static Driver GetDriverByName(string name)
        {
            IntPtr h = OGRGetDriverByName(name);
            return h == IntPtr.Zero ? null : new Driver(h);
        }

        public static Geometry CreateGeometryFromGML(string input_string)
        {
            return Geometry.CreateFromGML(input_string);
        }

        [DllImport(GdalLibrary.Name)] private static extern void OGRRegisterAll();
        [DllImport(GdalLibrary.Name)] private static extern int OGRGetDriverCount();
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGROpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int update, IntPtr driver);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGRGetDriverByName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    }

    public class Driver : NativeObject
    {
        internal Driver(IntPtr handle) : base(handle, false)
        {
        }

        public string name
        {
            get { return GetName(); }
        }

        public string GetName()
        {
            return GdalLibrary.PtrToString(OGR_Dr_GetName(Handle));
        }

        public DataSource Open(string utf8_path, int update)
        {
            IntPtr h = OGR_Dr_Open(Handle, utf8_path, update);
            return h == IntPtr.Zero ? null : new DataSource(h);
        }

        protected override void Destroy()
        {
        }

        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_Dr_GetName(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_Dr_Open(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int update);
    }

    public class DataSource : NativeObject
    {
        internal DataSource(IntPtr handle) : base(handle, true)
        {
        }

        public int GetLayerCount()
        {
            return OGR_DS_GetLayerCount(Handle);
        }

        public Layer GetLayerByIndex(int index)
        {
            IntPtr h = OGR_DS_GetLayer(Handle, index);
            return h == IntPtr.Zero ? null : new Layer(h);
        }

        public Layer GetLayerByName(string layer_name)
        {
            IntPtr h = OGR_DS_GetLayerByName(Handle, layer_name);
            return h == IntPtr.Zero ? null : new Layer(h);
        }

        public string GetName()
        {
            return GdalLibrary.PtrToString(OGR_DS_GetName(Handle));
        }

        public Driver GetDriver()
        {
            IntPtr h = OGR_DS_GetDriver(Handle);
            return h == IntPtr.Zero ? null : new Driver(h);
        }

        /// <summary>
        /// Runs a statement; a result set is handed back with ReleaseResultSet. An error throws.
        /// </summary>
        public Layer ExecuteSQL(string statement, Geometry spatialFilter, string dialect)
        {
            GdalLibrary.CPLErrorReset();
            IntPtr h = OGR_DS_ExecuteSQL(Handle, statement, HandleOf(spatialFilter), string.IsNullOrEmpty(dialect) ? null : dialect);
            if (h == IntPtr.Zero)
            {
                string error = GdalLibrary.LastError();
                if (!string.IsNullOrEmpty(error))
                    throw new ApplicationException(error);
                return null;
            }
            return new Layer(h);
        }

        public void ReleaseResultSet(Layer layer)
        {
            IntPtr h = HandleOf(layer);
            if (h != IntPtr.Zero)
                OGR_DS_ReleaseResultSet(Handle, h);
            if (layer != null)
                layer.Handle = IntPtr.Zero;
        }

        protected override void Destroy()
        {
            OGR_DS_Destroy(Handle);
        }

        [DllImport(GdalLibrary.Name)] private static extern int OGR_DS_GetLayerCount(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_DS_GetLayer(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_DS_GetLayerByName(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_DS_GetName(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_DS_GetDriver(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_DS_ExecuteSQL(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, IntPtr filter, [MarshalAs(UnmanagedType.LPUTF8Str)] string dialect);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_DS_ReleaseResultSet(IntPtr h, IntPtr layer);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_DS_Destroy(IntPtr h);
    }

    /// <summary>A layer belongs to its data source, so Dispose only forgets it.</summary>
    public class Layer : NativeObject
    {
        internal Layer(IntPtr handle) : base(handle, false)
        {
        }

        protected override void Destroy()
        {
        }

        public FeatureDefn GetLayerDefn()
        {
            return new FeatureDefn(OGR_L_GetLayerDefn(Handle), false);
        }

        /// <summary>The caller holds a reference of its own, released on Dispose.</summary>
        public SpatialReference GetSpatialRef()
        {
            IntPtr h = OGR_L_GetSpatialRef(Handle);
            return h == IntPtr.Zero ? null : SpatialReference.Reference(h);
        }

        public string GetName()
        {
            return GdalLibrary.PtrToString(OGR_L_GetName(Handle));
        }

        public string GetGeometryColumn()
        {
            return GdalLibrary.PtrToString(OGR_L_GetGeometryColumn(Handle));
        }

        public string GetFIDColumn()
        {
            return GdalLibrary.PtrToString(OGR_L_GetFIDColumn(Handle));
        }

        public int GetExtent(Envelope extent, int force)
        {
            int err = OGR_L_GetExtent(Handle, out OGREnvelope e, force);
            extent.MinX = e.MinX;
            extent.MaxX = e.MaxX;
            extent.MinY = e.MinY;
            extent.MaxY = e.MaxY;
            return err;
        }

        public long GetFeatureCount(int force)
        {
            return OGR_L_GetFeatureCount(Handle, force);
        }

        public void ResetReading()
        {
            OGR_L_ResetReading(Handle);
        }

        public Feature GetNextFeature()
        {
            IntPtr h = OGR_L_GetNextFeature(Handle);
            return h == IntPtr.Zero ? null : new Feature(h);
        }

        public Feature GetFeature(long fid)
        {
            IntPtr h = OGR_L_GetFeature(Handle, fid);
            return h == IntPtr.Zero ? null : new Feature(h);
        }

        public int SetFeature(Feature feature)
        {
            return Check(OGR_L_SetFeature(Handle, HandleOf(feature)));
        }

        public int CreateFeature(Feature feature)
        {
            return Check(OGR_L_CreateFeature(Handle, HandleOf(feature)));
        }

        public int DeleteFeature(long fid)
        {
            return Check(OGR_L_DeleteFeature(Handle, fid));
        }

        public int StartTransaction()
        {
            return Check(OGR_L_StartTransaction(Handle));
        }

        public int CommitTransaction()
        {
            return Check(OGR_L_CommitTransaction(Handle));
        }

        public int RollbackTransaction()
        {
            return Check(OGR_L_RollbackTransaction(Handle));
        }

        public bool TestCapability(string cap)
        {
            return OGR_L_TestCapability(Handle, cap) != 0;
        }

        public void SetSpatialFilter(Geometry filter)
        {
            OGR_L_SetSpatialFilter(Handle, HandleOf(filter));
        }

        public int SetAttributeFilter(string filter_string)
        {
            return Check(OGR_L_SetAttributeFilter(Handle, filter_string));
        }

        /// <summary>An OGRErr other than OGRERR_NONE throws, with GDAL's message.</summary>
        private static int Check(int err)
        {
            if (err != 0)
                throw new ApplicationException(GdalLibrary.LastError() ?? ("OGR error " + err));
            return err;
        }

        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetLayerDefn(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetSpatialRef(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetName(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetGeometryColumn(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetFIDColumn(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_GetExtent(IntPtr h, out OGREnvelope e, int force);
        [DllImport(GdalLibrary.Name)] private static extern long OGR_L_GetFeatureCount(IntPtr h, int force);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_L_ResetReading(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetNextFeature(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_L_GetFeature(IntPtr h, long fid);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_SetFeature(IntPtr h, IntPtr f);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_CreateFeature(IntPtr h, IntPtr f);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_DeleteFeature(IntPtr h, long fid);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_StartTransaction(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_CommitTransaction(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_RollbackTransaction(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_TestCapability(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string cap);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_L_SetSpatialFilter(IntPtr h, IntPtr g);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_L_SetAttributeFilter(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string filter);
    }

    public class FeatureDefn : NativeObject
    {
        internal FeatureDefn(IntPtr handle, bool owns) : base(handle, owns)
        {
        }

        protected override void Destroy()
        {
        }

        public int GetFieldCount()
        {
            return OGR_FD_GetFieldCount(Handle);
        }

        public FieldDefn GetFieldDefn(int i)
        {
            IntPtr h = OGR_FD_GetFieldDefn(Handle, i);
            return h == IntPtr.Zero ? null : new FieldDefn(h);
        }

        public wkbGeometryType GetGeomType()
        {
            return (wkbGeometryType)OGR_FD_GetGeomType(Handle);
        }

        [DllImport(GdalLibrary.Name)] private static extern int OGR_FD_GetFieldCount(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_FD_GetFieldDefn(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_FD_GetGeomType(IntPtr h);
    }

    public class FieldDefn : NativeObject
    {
        internal FieldDefn(IntPtr handle) : base(handle, false)
        {
        }

        protected override void Destroy()
        {
        }

        public string GetName()
        {
            return GdalLibrary.PtrToString(OGR_Fld_GetNameRef(Handle));
        }

        public string GetNameRef()
        {
            return GetName();
        }

        public FieldType GetFieldType()
        {
            return (FieldType)OGR_Fld_GetType(Handle);
        }

        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_Fld_GetNameRef(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_Fld_GetType(IntPtr h);
    }

    public class Feature : NativeObject
    {
        internal Feature(IntPtr handle) : base(handle, true)
        {
        }

        public Feature(FeatureDefn feature_def) : base(OGR_F_Create(HandleOf(feature_def)), true)
        {
        }

        protected override void Destroy()
        {
            OGR_F_Destroy(Handle);
        }

        public long GetFID()
        {
            return OGR_F_GetFID(Handle);
        }

        /// <summary>The geometry stays the feature's.</summary>
        public Geometry GetGeometryRef()
        {
            IntPtr h = OGR_F_GetGeometryRef(Handle);
            return h == IntPtr.Zero ? null : new Geometry(h, false);
        }

        /// <summary>The feature takes the geometry over.</summary>
        public int SetGeometryDirectly(Geometry geom)
        {
            int err = OGR_F_SetGeometryDirectly(Handle, HandleOf(geom));
            if (geom != null)
                geom.Owns = false;
            return err;
        }

        public void SetField(string field_name, string value)
        {
            int i = OGR_F_GetFieldIndex(Handle, field_name);
            if (i < 0)
                throw new ApplicationException("No such field: " + field_name);
            OGR_F_SetFieldString(Handle, i, value);
        }

        public int GetFieldCount()
        {
            return OGR_F_GetFieldCount(Handle);
        }

        public bool IsFieldSet(int id)
        {
            return OGR_F_IsFieldSet(Handle, id) != 0;
        }

        public FieldDefn GetFieldDefnRef(int id)
        {
            IntPtr h = OGR_F_GetFieldDefnRef(Handle, id);
            return h == IntPtr.Zero ? null : new FieldDefn(h);
        }

        public FieldType GetFieldType(int id)
        {
            return GetFieldDefnRef(id).GetFieldType();
        }

        public string GetFieldAsString(int id)
        {
            return GdalLibrary.PtrToString(OGR_F_GetFieldAsString(Handle, id));
        }

        public int GetFieldAsInteger(int id)
        {
            return OGR_F_GetFieldAsInteger(Handle, id);
        }

        public long GetFieldAsInteger64(int id)
        {
            return OGR_F_GetFieldAsInteger64(Handle, id);
        }

        public double GetFieldAsDouble(int id)
        {
            return OGR_F_GetFieldAsDouble(Handle, id);
        }

        public double GetFieldAsDouble(string field_name)
        {
            // An unknown name is not checked in this stub, so index -1 goes on to GDAL. The
            // bindings report "No such field" for it instead.
            return GetFieldAsDouble(OGR_F_GetFieldIndex(Handle, field_name));
        }

        public void GetFieldAsDateTime(int id, out int pnYear, out int pnMonth, out int pnDay, out int pnHour, out int pnMinute, out float pfSecond, out int pnTZFlag)
        {
            OGR_F_GetFieldAsDateTimeEx(Handle, id, out pnYear, out pnMonth, out pnDay, out pnHour, out pnMinute, out pfSecond, out pnTZFlag);
        }

        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_F_Create(IntPtr defn);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_F_Destroy(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern long OGR_F_GetFID(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_F_GetGeometryRef(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_F_SetGeometryDirectly(IntPtr h, IntPtr g);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_F_GetFieldIndex(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_F_SetFieldString(IntPtr h, int i, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_F_GetFieldCount(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_F_IsFieldSet(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_F_GetFieldDefnRef(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_F_GetFieldAsString(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_F_GetFieldAsInteger(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern long OGR_F_GetFieldAsInteger64(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern double OGR_F_GetFieldAsDouble(IntPtr h, int i);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_F_GetFieldAsDateTimeEx(IntPtr h, int i, out int year, out int month, out int day, out int hour, out int minute, out float second, out int tz);
    }

    public class Geometry : NativeObject
    {
        static Geometry()
        {
            GdalLibrary.Init();
        }

        internal Geometry(IntPtr handle, bool owns) : base(handle, owns)
        {
        }

        protected override void Destroy()
        {
            OGR_G_DestroyGeometry(Handle);
        }

        private static Geometry Created(int err, IntPtr h, string what)
        {
            if (err != 0 || h == IntPtr.Zero)
                throw new ApplicationException(GdalLibrary.LastError() ?? ("Cannot read geometry from " + what));
            return new Geometry(h, true);
        }

        public static Geometry CreateFromWkb(byte[] wkb)
        {
            int err = OGR_G_CreateFromWkb(wkb, IntPtr.Zero, out IntPtr h, wkb.Length);
            return Created(err, h, "WKB");
        }

        public static Geometry CreateFromWkt(string wkt)
        {
            IntPtr text = Marshal.StringToCoTaskMemUTF8(wkt);
            try
            {
                IntPtr cursor = text;
                int err = OGR_G_CreateFromWkt(ref cursor, IntPtr.Zero, out IntPtr h);
                return Created(err, h, "WKT");
            }
            finally
            {
                Marshal.FreeCoTaskMem(text);
            }
        }

        public static Geometry CreateFromGML(string gml)
        {
            GdalLibrary.CPLErrorReset();
            return Created(0, OGR_G_CreateFromGML(gml), "GML");
        }

        public wkbGeometryType GetGeometryType()
        {
            return (wkbGeometryType)OGR_G_GetGeometryType(Handle);
        }

        public int GetGeometryCount()
        {
            return OGR_G_GetGeometryCount(Handle);
        }

        /// <summary>A part of this geometry; it belongs to this geometry, so disposing it frees nothing.</summary>
        public Geometry GetGeometryRef(int index)
        {
            // A zero handle from a bad index still gives a Geometry object in this stub. The
            // bindings give null.
            return new Geometry(OGR_G_GetGeometryRef(Handle, index), false);
        }

        public int GetPointCount()
        {
            return OGR_G_GetPointCount(Handle);
        }

        public void GetPoint_2D(int index, double[] argout)
        {
            OGR_G_GetPoint(Handle, index, out argout[0], out argout[1], out _);
        }

        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_GetGeometryCount(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_G_GetGeometryRef(IntPtr h, int index);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_GetPointCount(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_G_GetPoint(IntPtr h, int index, out double x, out double y, out double z);

        public void GetEnvelope(Envelope env)
        {
            OGR_G_GetEnvelope(Handle, out OGREnvelope e);
            env.MinX = e.MinX;
            env.MaxX = e.MaxX;
            env.MinY = e.MinY;
            env.MaxY = e.MaxY;
        }

        public int GetCoordinateDimension()
        {
            return OGR_G_GetCoordinateDimension(Handle);
        }

        public void SetMeasured(int measured)
        {
            OGR_G_SetMeasured(Handle, measured);
        }

        public string ExportToGML()
        {
            return GdalLibrary.TakeString(OGR_G_ExportToGML(Handle));
        }

        public int WkbSize()
        {
            return OGR_G_WkbSize(Handle);
        }

        /// <summary>Big-endian (XDR) WKB, as the bindings write by default.</summary>
        public int ExportToWkb(byte[] buffer)
        {
            return OGR_G_ExportToWkb(Handle, 0, buffer);
        }

        [DllImport(GdalLibrary.Name)] private static extern void OGR_G_DestroyGeometry(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_CreateFromWkb(byte[] data, IntPtr srs, out IntPtr geom, int bytes);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_CreateFromWkt(ref IntPtr text, IntPtr srs, out IntPtr geom);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_G_CreateFromGML([MarshalAs(UnmanagedType.LPUTF8Str)] string gml);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_GetGeometryType(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_G_GetEnvelope(IntPtr h, out OGREnvelope e);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_GetCoordinateDimension(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern void OGR_G_SetMeasured(IntPtr h, int measured);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OGR_G_ExportToGML(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_WkbSize(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OGR_G_ExportToWkb(IntPtr h, int order, byte[] buffer);
    }
}
