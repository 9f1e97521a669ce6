/*
 * Wraps a native polygon manager from the tbplugswrapper library: the constructor obtains one
 * native instance, a private SafeHandle owns its pointer, and every public method passes that
 * handle to a matching P/Invoke entry point. LoadFile gives the native side a file name plus
 * CatalogSettings.PlugsPath and returns its integer result, and the getters read back bounds,
 * description, projection WKT, the Mpp value and the Mpt name. Close calls the native close
 * function but keeps the instance, while Dispose closes the SafeHandle, which frees the instance
 * through polygonManager_ReleaseInstance.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using IxvaTo.Common;
using Catalog.Model;

namespace Catalog.TBImports {
    class TBPWrapper : IDisposable {

        /// <summary>
        /// Owns the native instance for the wrapper's lifetime; once it is closed the runtime
        /// refuses to marshal it, so later calls throw ObjectDisposedException instead of reaching
        /// native code.
        /// </summary>
        PolygonManagerSafeHandle polygonManager;        
        
        public TBPWrapper() {
            polygonManager = NativeMethods.polygonManager_GetInstance();
        }

        /// <summary>
        /// Closing the SafeHandle frees the native instance at most once, because a second close of
        /// a SafeHandle does nothing.
        /// </summary>
        public void Dispose() {
            if (polygonManager != null) {
                polygonManager.Close();                
            }
        }

        public int LoadFile(string fileName) {
            // Both strings go through SGStringTCharMarshaller, and the native int result is
            // returned unchanged for the caller to interpret.
            return NativeMethods.polygonManager_LoadTBPAndUpdate(polygonManager, fileName, CatalogSettings.PlugsPath);
        }

        /// <summary>
        /// Only the native close entry point runs here and its int result is discarded; the handle
        /// stays open and still needs Dispose.
        /// </summary>
        public void Close() {
            NativeMethods.polygonManager_Close(polygonManager);
        }

        public double GetMinX() {
            return NativeMethods.polygonManager_GetMinX(polygonManager);
        }

        public double GetMinY() { return NativeMethods.polygonManager_GetMinY(polygonManager); }
        public double GetMaxX() { return NativeMethods.polygonManager_GetMaxX(polygonManager); }
        public double GetMaxY() { return NativeMethods.polygonManager_GetMaxY(polygonManager); }

        public string GetDescription() {
            return NativeMethods.polygonManager_GetDescription(polygonManager);
        }

        public string GetProjectionWkt() {
           return NativeMethods.polygonManager_GetProjectWkt(polygonManager);
        }

        /// <summary>
        /// Returns the value the native side exposes as Mpp.
        /// </summary>
        public double GetUPP() {
            return NativeMethods.polygonManager_GetMpp(polygonManager);
        }

        public string GetMptName() {
            return NativeMethods.polygonManager_GetMptName(polygonManager);
        }

        /// <summary>
        /// Zero and -1 count as invalid, so ReleaseHandle runs only for a real pointer; passing
        /// true marks the handle as owned, so the runtime releases it on close or finalization.
        /// </summary>
        private class PolygonManagerSafeHandle : SafeHandleZeroOrMinusOneIsInvalid {
            public PolygonManagerSafeHandle() : base(true) { }

            override protected bool ReleaseHandle() {
                // Returning true reports success without checking anything, because the native
                // release returns nothing.
                NativeMethods.polygonManager_ReleaseInstance(this.handle);
                return true;
            }
        }

        /// <summary>
        /// Strings sent in use SGStringTCharMarshaller and strings returned use
        /// SGStringBStrMarshaller.
        /// </summary>
        private static class NativeMethods {
            /// <summary>
            /// Returning the SafeHandle type makes the marshaller wrap the pointer directly, so it
            /// is owned as soon as the call returns.
            /// </summary>
            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern PolygonManagerSafeHandle polygonManager_GetInstance();

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern void polygonManager_ReleaseInstance(nint handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern int polygonManager_LoadTBPAndUpdate(PolygonManagerSafeHandle handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string fileName, 
                [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string PlugsPath);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern int polygonManager_Close(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern double polygonManager_GetMinX(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern double polygonManager_GetMinY(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern double polygonManager_GetMaxX(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern double polygonManager_GetMaxY(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))]
            public static extern string polygonManager_GetDescription(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))]
            public static extern string polygonManager_GetProjectWkt(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern double polygonManager_GetMpp(PolygonManagerSafeHandle handle);

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))]
            public static extern string polygonManager_GetMptName(PolygonManagerSafeHandle handle);
        }
    }
}
