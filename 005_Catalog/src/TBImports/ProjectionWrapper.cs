using System;
using System.Runtime.InteropServices;

namespace Catalog.TBImports {
    /// <summary>
    /// Projection helpers over the GDAL C library's spatial references (OSR): descriptions, EPSG
    /// look-ups, comparison, validation and reprojection of regions. The point cloud reader
    /// (CptGetInfo) stays in the native tbplugswrapper library.
    /// </summary>
    public class ProjectionWrapper : IDisposable {

        static ProjectionWrapper() {
            // Building one reference through the OSGeo bindings puts their "gdal" library resolver in place.
            using (new OSGeo.OSR.SpatialReference("")) { }
        }

        public void Dispose() {
        }

        /// <summary>
        /// The name of the coordinate system, or null when the WKT cannot be read.
        /// </summary>
        public string GetDescription(string wkt) {
            return WithReference(wkt, h => Marshal.PtrToStringUTF8(NativeMethods.OSRGetName(h)));
        }

        public bool IsPlanar(string wkt) {
            return WithReference(wkt, h => NativeMethods.OSRIsProjected(h) != 0 || NativeMethods.OSRIsLocal(h) != 0);
        }

        /// <summary>
        /// The WKT of an EPSG code, or null when the code is unknown.
        /// </summary>
        public string GetWktFromEPSG(int epsg) {
            IntPtr h = NativeMethods.OSRNewSpatialReference(null);
            try {
                if (NativeMethods.OSRImportFromEPSG(h, epsg) != 0)
                    return null;
                NativeMethods.OSRExportToWkt(h, out IntPtr p);
                return TakeString(p);
            }
            finally {
                NativeMethods.OSRRelease(h);
            }
        }

        public bool IsSame(string wkt1, string wkt2) {
            return IsSame(wkt1, wkt2, out _);
        }

        public bool IsSame(string wkt1, string wkt2, out string errorMessage) {
            errorMessage = "";
            IntPtr h1 = NativeMethods.OSRNewSpatialReference(wkt1);
            IntPtr h2 = NativeMethods.OSRNewSpatialReference(wkt2);
            try {
                if (h1 == IntPtr.Zero || h2 == IntPtr.Zero) {
                    errorMessage = "Invalid WKT";
                    return false;
                }
                return NativeMethods.OSRIsSame(h1, h2) != 0;
            }
            finally {
                if (h1 != IntPtr.Zero) NativeMethods.OSRRelease(h1);
                if (h2 != IntPtr.Zero) NativeMethods.OSRRelease(h2);
            }
        }

        public bool IsValid(string wkt, out string errorMessage) {
            errorMessage = "";
            IntPtr h = NativeMethods.OSRNewSpatialReference(wkt);
            if (h == IntPtr.Zero) {
                errorMessage = "Invalid WKT";
                return false;
            }
            try {
                bool valid = NativeMethods.OSRValidate(h) == 0;
                if (!valid)
                    errorMessage = "Invalid WKT";
                return valid;
            }
            finally {
                NativeMethods.OSRRelease(h);
            }
        }

        /// <summary>
        /// Meters per unit: linear units for planar systems; for geographic ones, the length of the
        /// angular unit on the semi-major axis at the middle latitude of y1 and y2.
        /// </summary>
        public double MppFromWkt(string wkt, double y1, double y2, double upp) {
            return WithReference(wkt, h => {
                if (NativeMethods.OSRIsGeographic(h) == 0)
                    return upp * NativeMethods.OSRGetLinearUnits(h, IntPtr.Zero);
                double radians = NativeMethods.OSRGetAngularUnits(h, IntPtr.Zero);
                double semiMajor = NativeMethods.OSRGetSemiMajor(h, out _);
                double midLatitude = (y1 + y2) / 2 * radians;
                return upp * radians * semiMajor * Math.Cos(midLatitude);
            });
        }

        /// <summary>
        /// Reprojects the corners of a region (x, y in the traditional GIS order) and returns the
        /// envelope of the four reprojected corners. Width and height are kept. Throws
        /// InvalidOperationException when a reference or the transformation fails.
        /// </summary>
        public void ReprojectRegion(string sourceWkt, string targetWkt, ref double x1, ref double y1, ref double x2, ref double y2, ref long width, ref long height) {
            IntPtr source = NativeMethods.OSRNewSpatialReference(sourceWkt);
            IntPtr target = NativeMethods.OSRNewSpatialReference(targetWkt);
            IntPtr transform = IntPtr.Zero;
            try {
                if (source == IntPtr.Zero || target == IntPtr.Zero)
                    throw new InvalidOperationException("Invalid WKT");
                NativeMethods.OSRSetAxisMappingStrategy(source, 0);
                NativeMethods.OSRSetAxisMappingStrategy(target, 0);
                transform = NativeMethods.OCTNewCoordinateTransformation(source, target);
                if (transform == IntPtr.Zero)
                    throw new InvalidOperationException("No transformation between the references");
                double[] xs = { x1, x2, x1, x2 };
                double[] ys = { y1, y1, y2, y2 };
                double[] zs = new double[4];
                if (NativeMethods.OCTTransform(transform, 4, xs, ys, zs) == 0)
                    throw new InvalidOperationException("Reprojection failed");
                x1 = Math.Min(Math.Min(xs[0], xs[1]), Math.Min(xs[2], xs[3]));
                x2 = Math.Max(Math.Max(xs[0], xs[1]), Math.Max(xs[2], xs[3]));
                y1 = Math.Min(Math.Min(ys[0], ys[1]), Math.Min(ys[2], ys[3]));
                y2 = Math.Max(Math.Max(ys[0], ys[1]), Math.Max(ys[2], ys[3]));
            }
            finally {
                if (transform != IntPtr.Zero) NativeMethods.OCTDestroyCoordinateTransformation(transform);
                if (source != IntPtr.Zero) NativeMethods.OSRRelease(source);
                if (target != IntPtr.Zero) NativeMethods.OSRRelease(target);
            }
        }

        /// <summary>
        /// Reads a point cloud file's start position, extent, WKT and whether it holds colors.
        /// </summary>
        public void CptGetInfo(string path, double[] startPosition, double[] min, double[] max, out string wkt, out bool color) {
            wkt = NativeMethods.projectionWrapper_CptGetInfo(path, startPosition, min, max, out color);
        }

        private static T WithReference<T>(string wkt, Func<IntPtr, T> read) {
            IntPtr h = NativeMethods.OSRNewSpatialReference(wkt);
            if (h == IntPtr.Zero)
                return default(T);
            try {
                return read(h);
            }
            finally {
                NativeMethods.OSRRelease(h);
            }
        }

        private static string TakeString(IntPtr p) {
            string s = Marshal.PtrToStringUTF8(p);
            NativeMethods.VSIFree(p);
            return s;
        }

        private static class NativeMethods {
            [DllImport("gdal")] public static extern IntPtr OSRNewSpatialReference([MarshalAs(UnmanagedType.LPUTF8Str)] string wkt);
            [DllImport("gdal")] public static extern void OSRRelease(IntPtr h);
            [DllImport("gdal")] public static extern IntPtr OSRGetName(IntPtr h);
            [DllImport("gdal")] public static extern int OSRIsProjected(IntPtr h);
            [DllImport("gdal")] public static extern int OSRIsLocal(IntPtr h);
            [DllImport("gdal")] public static extern int OSRIsGeographic(IntPtr h);
            [DllImport("gdal")] public static extern int OSRIsSame(IntPtr h1, IntPtr h2);
            [DllImport("gdal")] public static extern int OSRValidate(IntPtr h);
            [DllImport("gdal")] public static extern int OSRImportFromEPSG(IntPtr h, int code);
            [DllImport("gdal")] public static extern int OSRExportToWkt(IntPtr h, out IntPtr wkt);
            [DllImport("gdal")] public static extern double OSRGetLinearUnits(IntPtr h, IntPtr name);
            [DllImport("gdal")] public static extern double OSRGetAngularUnits(IntPtr h, IntPtr name);
            [DllImport("gdal")] public static extern double OSRGetSemiMajor(IntPtr h, out int err);
            [DllImport("gdal")] public static extern void OSRSetAxisMappingStrategy(IntPtr h, int strategy);
            [DllImport("gdal")] public static extern IntPtr OCTNewCoordinateTransformation(IntPtr source, IntPtr target);
            [DllImport("gdal")] public static extern void OCTDestroyCoordinateTransformation(IntPtr h);
            [DllImport("gdal")] public static extern int OCTTransform(IntPtr h, int count, [In, Out] double[] x, [In, Out] double[] y, [In, Out] double[] z);
            [DllImport("gdal")] public static extern void VSIFree(IntPtr p);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string projectionWrapper_CptGetInfo(string path, [In, Out] double[] startPosition, [In, Out] double[] min, [In, Out] double[] max, [MarshalAs(UnmanagedType.Bool)] out bool color);
        }
    }
}
