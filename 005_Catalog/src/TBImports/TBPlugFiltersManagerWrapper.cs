/*
 * Wraps a native filters manager object from the tbplugswrapper library in a disposable .NET
 * class. The constructor creates the native instance and initialises it with a type code and the
 * plug-in folder. After that, the instance can return the full filter list or map an index to a
 * plug name. The native pointer is held by a SafeHandle subclass, so Dispose, or finalisation if
 * Dispose is never called, frees it through the library's release function.
 */
using Microsoft.Win32.SafeHandles;
using IxvaTo.Common;
using Catalog.Model;
using System;
using System.Runtime.InteropServices;

namespace Catalog.TBImports
{
    internal class TBPlugFiltersManagerWrapper : IDisposable
    {
        /// <summary>
        /// Owns the native instance; each NativeMethods call takes this handle, so the marshaller
        /// keeps it alive for the length of the call.
        /// </summary>
        private FiltersManagerSafeHandle filterManager;

        public TBPlugFiltersManagerWrapper(int nType)
        {
            filterManager = NativeMethods.GetInstance();
            // The folder is normalised to end in a separator before the native init call receives
            // it.
            var plugsPath = Methods.AddTrailingSlash(CatalogSettings.PlugsPath);
            NativeMethods.InitFilters(filterManager, nType, plugsPath);
        }

        public string GetAllFilters()
        {
            return NativeMethods.GetAllFilters(filterManager);
        }

        public string GetPlugName(int index)
        {
            return NativeMethods.FindPlug(filterManager, index);
        }

        public void Dispose()
        {
            if (filterManager != null)
            {
                // Close releases the native object once; later Close calls on the same handle do
                // nothing.
                filterManager.Close();
            }
        }

        private class FiltersManagerSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// The parameterless constructor lets the interop marshaller build this handle when
            /// GetInstance returns; passing true marks the pointer as owned, so ReleaseHandle runs.
            /// </summary>
            public FiltersManagerSafeHandle() : base(true) { }

            protected override bool ReleaseHandle()
            {
                // The runtime calls this only for a pointer that is neither 0 nor -1; returning
                // true reports a successful release.
                NativeMethods.ReleaseInstance(handle);
                return true;
            }
        }

        private static class NativeMethods
        {
            [DllImport("tbplugswrapper", EntryPoint = "filterManager_GetInstance", CharSet = CharSet.Unicode)]
            public static extern FiltersManagerSafeHandle GetInstance();

            [DllImport("tbplugswrapper", EntryPoint = "filterManager_InitFilters", CharSet = CharSet.Unicode)]
            public static extern int InitFilters(FiltersManagerSafeHandle handle, int nType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string plugPath);

            [DllImport("tbplugswrapper", EntryPoint = "filterManager_GetAllFilters", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringBStrMarshaller, IxvaTo.Common")]
            public static extern string GetAllFilters(FiltersManagerSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "filterManager_FindPlug", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringBStrMarshaller, IxvaTo.Common")]
            public static extern string FindPlug(FiltersManagerSafeHandle handle, int index);

            [DllImport("tbplugswrapper", EntryPoint = "filterManager_ReleaseInstance", CharSet = CharSet.Unicode)]
            public static extern void ReleaseInstance(IntPtr filterManager);
        }
    }
}
