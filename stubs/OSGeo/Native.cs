// Stand-in: a replacement of the GDAL/OGR/OSR .NET bindings (OSGeo.*), with only the members
// that this project calls, doing the work through the GDAL C library ("gdal", libgdal.so.32).
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace OSGeo
{
    /// <summary>
    /// Finds the GDAL C library for every assembly that P/Invokes "gdal".
    /// </summary>
    internal static class GdalLibrary
    {
        internal const string Name = "gdal";
        private static readonly string[] Candidates = { "libgdal.so.32", "libgdal.so", "gdal", "libgdal" };
        private static IntPtr _handle;

        static GdalLibrary()
        {
            NativeLibrary.SetDllImportResolver(typeof(GdalLibrary).Assembly, (name, asm, path) => Resolve(name));
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (asm, name) => Resolve(name);
        }

        /// <summary>Runs the static constructor, so the resolvers are in place.</summary>
        internal static void Init() { }

        private static IntPtr Resolve(string name)
        {
            if (name != Name)
                return IntPtr.Zero;
            if (_handle != IntPtr.Zero)
                return _handle;
            foreach (string candidate in Candidates)
            {
                if (NativeLibrary.TryLoad(candidate, out _handle))
                    return _handle;
            }
            return IntPtr.Zero;
        }

        internal static string PtrToString(IntPtr p)
        {
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
        }

        /// <summary>Reads a string that GDAL allocated and frees it.</summary>
        internal static string TakeString(IntPtr p)
        {
            string s = PtrToString(p);
            if (p != IntPtr.Zero)
                VSIFree(p);
            return s;
        }

        [DllImport(Name)] internal static extern void VSIFree(IntPtr p);
        [DllImport(Name)] internal static extern IntPtr CPLGetLastErrorMsg();
        [DllImport(Name)] internal static extern void CPLErrorReset();

        internal static string LastError()
        {
            return PtrToString(CPLGetLastErrorMsg());
        }
    }

    /// <summary>
    /// A native GDAL object. Objects that GDAL owns elsewhere (borrowed references) are only
    /// forgotten on Dispose; owned ones are destroyed.
    /// </summary>
    public abstract class NativeObject : IDisposable
    {
        static NativeObject()
        {
            GdalLibrary.Init();
        }

        internal IntPtr Handle;
        internal bool Owns;

        internal NativeObject(IntPtr handle, bool owns)
        {
            Handle = handle;
            Owns = owns;
        }

        internal static IntPtr HandleOf(NativeObject o)
        {
            return o == null ? IntPtr.Zero : o.Handle;
        }

        protected abstract void Destroy();

        public void Dispose()
        {
            if (Owns && Handle != IntPtr.Zero)
                Destroy();
            Handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }
    }
}
