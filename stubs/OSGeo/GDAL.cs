// Stand-in: a replacement of the GDAL .NET bindings (OSGeo.GDAL), with only the members that
// this project calls, doing the work through the GDAL C library.
using System;
using System.Runtime.InteropServices;
using OSGeo.OGR;

namespace OSGeo.GDAL
{
    /// <summary>GDALDataType.</summary>
    public enum DataType
    {
        GDT_Unknown = 0,
        GDT_Byte = 1,
        GDT_UInt16 = 2,
        GDT_Int16 = 3,
        GDT_UInt32 = 4,
        GDT_Int32 = 5,
        GDT_Float32 = 6,
        /// <summary>
        /// Only the first eight GDALDataType values exist in this stub; GDAL also defines complex
        /// types such as GDT_CInt16.
        /// </summary>
        GDT_Float64 = 7,
    }

    public static class Gdal
    {
        public delegate int GDALProgressFuncDelegate(double Complete, IntPtr Message, IntPtr Data);

        static Gdal()
        {
            GdalLibrary.Init();
            GDALAllRegister();
        }

        public static void SetConfigOption(string key, string value)
        {
            CPLSetConfigOption(key, value);
        }

        public static Driver GetDriverByName(string name)
        {
            IntPtr h = GDALGetDriverByName(name);
            return h == IntPtr.Zero ? null : new Driver(h);
        }

        /// <summary>Burns one layer into the given bands, with one burn value per band.</summary>
        public static int RasterizeLayer(Dataset dataset, int bandListCount, int[] bandList, Layer layer, IntPtr pfnTransformer, IntPtr pTransformArg, int burnValuesCount, double[] burnValues, string[] options, GDALProgressFuncDelegate callback, string callback_data)
        {
            IntPtr[] layers = { NativeObject.HandleOf(layer) };
            // callback_data is ignored here, and the callback always gets a null data pointer. The
            // GDAL bindings pass it through.
            return GDALRasterizeLayers(NativeObject.HandleOf(dataset), bandListCount, bandList, 1, layers, pfnTransformer, pTransformArg, burnValues, Terminated(options), callback, IntPtr.Zero);
        }

        /// <summary>GDAL reads a string list up to a null entry.</summary>
        internal static string[] Terminated(string[] list)
        {
            return list == null ? null : [.. list, null];
        }

        [DllImport(GdalLibrary.Name)] private static extern void GDALAllRegister();
        [DllImport(GdalLibrary.Name)] private static extern void CPLSetConfigOption([MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr GDALGetDriverByName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(GdalLibrary.Name)] private static extern int GDALRasterizeLayers(IntPtr ds, int bandCount, int[] bands, int layerCount, IntPtr[] layers, IntPtr transformer, IntPtr transformArg, double[] burnValues, string[] options, GDALProgressFuncDelegate progress, IntPtr progressArg);
    }

    public class Driver : NativeObject
    {
        internal Driver(IntPtr handle) : base(handle, false)
        {
        }

        protected override void Destroy()
        {
        }

        public Dataset Create(string utf8_path, int xsize, int ysize, int bands, DataType eType, string[] options)
        {
            IntPtr h = GDALCreate(Handle, utf8_path, xsize, ysize, bands, (int)eType, Gdal.Terminated(options));
            if (h == IntPtr.Zero)
                throw new ApplicationException(GdalLibrary.LastError() ?? ("Cannot create " + utf8_path));
            return new Dataset(h);
        }

        [DllImport(GdalLibrary.Name)] private static extern IntPtr GDALCreate(IntPtr driver, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int x, int y, int bands, int type, string[] options);
    }

    /// <summary>Dispose closes the dataset, writing it out.</summary>
    public class Dataset : NativeObject
    {
        internal Dataset(IntPtr handle) : base(handle, true)
        {
        }

        protected override void Destroy()
        {
            GDALClose(Handle);
        }

        public int SetGeoTransform(double[] argin)
        {
            return GDALSetGeoTransform(Handle, argin);
        }

        public int SetProjection(string prj)
        {
            return GDALSetProjection(Handle, prj);
        }

        [DllImport(GdalLibrary.Name)] private static extern void GDALClose(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int GDALSetGeoTransform(IntPtr h, double[] transform);
        [DllImport(GdalLibrary.Name)] private static extern int GDALSetProjection(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string wkt);
    }
}
