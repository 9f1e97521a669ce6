// Stand-in: a replacement of the GDAL/OSR .NET bindings (OSGeo.OSR), with only the members that
// this project calls, doing the work through the GDAL C library.
using System;
using System.Runtime.InteropServices;

namespace OSGeo.OSR
{
    /// <summary>A reference-counted OGRSpatialReference; Dispose releases this reference.</summary>
    public class SpatialReference : NativeObject
    {
        private SpatialReference(IntPtr handle) : base(handle, true)
        {
        }

        /// <summary>Parses WKT; an empty string gives an empty reference, bad WKT throws.</summary>
        public SpatialReference(string wkt) : base(New(wkt), true)
        {
        }

        private static IntPtr New(string wkt)
        {
            GdalLibrary.Init();
            IntPtr h = OSRNewSpatialReference(string.IsNullOrEmpty(wkt) ? null : wkt);
            if (h == IntPtr.Zero)
                throw new ApplicationException(GdalLibrary.LastError() ?? "Cannot read the spatial reference");
            return h;
        }

        internal static SpatialReference Reference(IntPtr h)
        {
            OSRReference(h);
            return new SpatialReference(h);
        }

        protected override void Destroy()
        {
            OSRRelease(Handle);
        }

        public int ImportFromEPSG(int code)
        {
            return OSRImportFromEPSG(Handle, code);
        }

        public int EPSGTreatsAsLatLong()
        {
            return OSREPSGTreatsAsLatLong(Handle);
        }

        public int EPSGTreatsAsNorthingEasting()
        {
            return OSREPSGTreatsAsNorthingEasting(Handle);
        }

        public int ExportToWkt(out string argout, string[] options)
        {
            // The options are ignored in this stub. The bindings pass them to GDAL's WKT export.
            int err = OSRExportToWkt(Handle, out IntPtr p);
            argout = GdalLibrary.TakeString(p);
            return err;
        }

        public int ExportToPrettyWkt(out string argout, int simplify)
        {
            int err = OSRExportToPrettyWkt(Handle, out IntPtr p, simplify);
            argout = GdalLibrary.TakeString(p);
            return err;
        }

        public int AutoIdentifyEPSG()
        {
            return OSRAutoIdentifyEPSG(Handle);
        }

        public string GetAuthorityName(string target_key)
        {
            return GdalLibrary.PtrToString(OSRGetAuthorityName(Handle, target_key));
        }

        public string GetAuthorityCode(string target_key)
        {
            return GdalLibrary.PtrToString(OSRGetAuthorityCode(Handle, target_key));
        }

        public int IsProjected()
        {
            return OSRIsProjected(Handle);
        }

        public int IsGeographic()
        {
            return OSRIsGeographic(Handle);
        }

        public int IsCompound()
        {
            return OSRIsCompound(Handle);
        }

        /// <summary>Drops the vertical part of a compound reference.</summary>
        public int StripVertical()
        {
            return OSRStripVertical(Handle);
        }

        [DllImport(GdalLibrary.Name)] private static extern IntPtr OSRNewSpatialReference([MarshalAs(UnmanagedType.LPUTF8Str)] string wkt);
        [DllImport(GdalLibrary.Name)] private static extern int OSRReference(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern void OSRRelease(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OSRImportFromEPSG(IntPtr h, int code);
        [DllImport(GdalLibrary.Name)] private static extern int OSREPSGTreatsAsLatLong(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OSREPSGTreatsAsNorthingEasting(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OSRExportToWkt(IntPtr h, out IntPtr wkt);
        [DllImport(GdalLibrary.Name)] private static extern int OSRExportToPrettyWkt(IntPtr h, out IntPtr wkt, int simplify);
        [DllImport(GdalLibrary.Name)] private static extern int OSRAutoIdentifyEPSG(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OSRGetAuthorityName(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
        [DllImport(GdalLibrary.Name)] private static extern IntPtr OSRGetAuthorityCode(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
        [DllImport(GdalLibrary.Name)] private static extern int OSRIsProjected(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OSRIsGeographic(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OSRIsCompound(IntPtr h);
        [DllImport(GdalLibrary.Name)] private static extern int OSRStripVertical(IntPtr h);
    }
}
