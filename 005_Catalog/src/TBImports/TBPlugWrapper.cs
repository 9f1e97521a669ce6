/*
 * Gives managed access to one native plug shell object in tbplugswrapper, through which a named
 * plug-in is selected and a file is loaded. The constructor creates the native object. SetName and
 * LoadFile then pass the plug-in name and file name to it, and the getters read back width,
 * height, monochrome flag, geo data, projection text, a preview, parameters and an area of
 * interest. Each getter is a direct native call on the same handle. Geo data arrives as a pointer
 * to a native struct, which GetGeo copies into GEOCOORDS and then into GeoCoordinates together
 * with a state value. Dispose closes the SafeHandle, and that frees the native object.
 */
using Catalog.Model;
using Microsoft.Win32.SafeHandles;
using IxvaTo.Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Catalog.TBImports
{
    internal class TBPlugWrapper : IDisposable
    {
        private PlugShellSafeHandle plugShell;

        
        public TBPlugWrapper()
        {
            plugShell = NativeMethods.GetInstance();
        }

        public Int32 SetName(string plugName, int type)
        {
            // The plug folder is passed exactly as stored in CatalogSettings, together with the
            // caller's type code; the native Int32 result is returned unchanged.
            return NativeMethods.SetName(plugShell, plugName, type, CatalogSettings.PlugsPath);
        }

        public Int32 LoadFile(string fileName)
        {
            // The length passed is the count of UTF-16 chars in the managed string; a null
            // fileName throws NullReferenceException here, before any native call.
            return NativeMethods.Load(plugShell, fileName, fileName.Length);
        }

        public int GetWidth()
        {
            return NativeMethods.GetWidth(plugShell);
        }

        public int GetHeight()
        {
            return NativeMethods.GetHeight(plugShell);
        }

        public bool IsMonochrome()
        {
            // The native int maps to bool: 0 gives false, and any other value, such as 1 or -1,
            // gives true.
            return NativeMethods.GetGetMonochrom(plugShell) != 0;
        }

        public GeoCoordinates GetGeo()
        {
            var geo = new GEOCOORDS();
            // Copies the block at the returned pointer into geo field by field, following the
            // sequential layout of GEOCOORDS.
            Marshal.PtrToStructure(NativeMethods.GetGeoCoords(plugShell), geo);
            // The state comes from a separate native call and is stored next to the copied
            // coordinates.
            var state = NativeMethods.HaveGeo(plugShell);
            return new GeoCoordinates(geo, state);
        }

        public string GetProjection()
        {
            return NativeMethods.GetProjectionWKT(plugShell);
        }

        /// <summary>
        /// gets a preview from the plugin and writes it into an byte array
        /// </summary>
        public Int32 GeneratePreview(byte[] preview)
        {
            // The array is marshalled as a pointer to its first element and no length is passed,
            // so the caller decides the buffer size; the native side writes straight into it.
            return NativeMethods.GeneratePreview(plugShell, preview);
        }

        private Int32 GetVersion()
        {
            return NativeMethods.GetVersion(plugShell);
        }

        public Int32 InstanceGetIntParam(Int32 param)
        {
            return NativeMethods.InstanceGetIntParam(plugShell, param);
        }
        public Guid InstanceGetGuidParam(Int32 param)
        {
            return NativeMethods.InstanceGetGuidParam(plugShell, param);
        }

        public Region GetMPTAreaOfInterest()
        {
            // These are placeholders only; the out arguments overwrite all four on every call.
            var x1 = 00.0; var x2 = 00.0;
            var y1 = 00.0; var y2 = 00.0;

            // A non-zero native result means no area is returned, so the method gives null; here
            // the path gets a backslash appended.
            if (NativeMethods.GetMPTAreaOfInterest(plugShell, CatalogSettings.PlugsPath + "\\", out x1, out x2, out y1, out y2) != 0)
                return null;

            // The native order is x1, x2, y1, y2, but Region takes x1, y1, x2, y2, so the values
            // are reordered; for example, outputs 1, 5, 2, 8 give Region(1, 2, 5, 8).
            return new Model.Region(x1, y1, x2, y2);
        }

        public void Dispose()
        {
            if (plugShell != null)
            {
                plugShell.Close();
            }
        }

        private class PlugShellSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Needed so the marshaller can construct the handle that GetInstance returns; true
            /// means this object owns the pointer and releases it.
            /// </summary>
            public PlugShellSafeHandle() : base(true) { }

            protected override bool ReleaseHandle()
            {
                // The runtime calls this at most once, and only when the pointer is not 0 or -1.
                NativeMethods.ReleaseInstance(handle);
                return true;
            }
        }

        /// <summary>
        /// The layout must mirror the native struct, because PtrToStructure copies by position: a
        /// 32-byte buffer, ten doubles and two Int32 values, 120 bytes in all with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class GEOCOORDS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] szUnitType;
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;
            public double MppX;
            public double MppY;
            public double ValueScale;
            public double ValueOffset;
            public double ValMinimum;
            public double ValMaximum;
            private Int32 nGrid;
            private Int32 reserved;
        }
        /// <summary>
        /// Managed copy of GEOCOORDS plus the HaveGeo result; the constructor copies the fields
        /// from Left through ValMaximum out of the marshalled struct.
        /// </summary>
        internal class GeoCoordinates : GEOCOORDS
        {
            public GeoCoordinatesState State;

            public GeoCoordinates(GEOCOORDS geo, GeoCoordinatesState state)
            {
                State = state;

                Left = geo.Left;
                Top = geo.Top;
                Right = geo.Right;
                Bottom = geo.Bottom;
                MppX = geo.MppX;
                MppY = geo.MppY;

                ValueScale = geo.ValueScale;
                ValueOffset = geo.ValueOffset;
                ValMinimum = geo.ValMinimum;
                ValMaximum = geo.ValMaximum;
            }
        }

        private static class NativeMethods
        {
            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetInstance", CharSet = CharSet.Unicode)]
            public static extern PlugShellSafeHandle GetInstance();

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_ReleaseInstance", CharSet = CharSet.Unicode)]
            public static extern void ReleaseInstance(IntPtr handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_SetName", CharSet = CharSet.Unicode)]
            public static extern Int32 SetName(PlugShellSafeHandle handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string plugName, Int32 type, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string plugsPath);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_Load", CharSet = CharSet.Unicode)]
            public static extern Int32 Load(PlugShellSafeHandle handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string filename, Int32 fileNameLength);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetWidth", CharSet = CharSet.Unicode)]
            public static extern int GetWidth(PlugShellSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetHeight", CharSet = CharSet.Unicode)]
            public static extern int GetHeight(PlugShellSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetGetMonochrom", CharSet = CharSet.Unicode)]
            public static extern int GetGetMonochrom(PlugShellSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_HaveGeo", CharSet = CharSet.Unicode)]
            public static extern GeoCoordinatesState HaveGeo(PlugShellSafeHandle handle);

            /// <summary>
            /// Returns a raw pointer rather than a struct, so GetGeo marshals it explicitly with
            /// PtrToStructure.
            /// </summary>
            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetGeoCoords", CharSet = CharSet.Unicode)]
            public static extern IntPtr GetGeoCoords(PlugShellSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetProjectionWKT", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringBStrMarshaller, IxvaTo.Common")]
            public static extern string GetProjectionWKT(PlugShellSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GeneratePreview", CharSet = CharSet.Unicode)]
            public static extern Int32 GeneratePreview(PlugShellSafeHandle handle, byte[] previewBuffer);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetVersion", CharSet = CharSet.Unicode)]
            public static extern Int32 GetVersion(PlugShellSafeHandle handle);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_InstanceGetIntParam", CharSet = CharSet.Unicode)]
            public static extern Int32 InstanceGetIntParam(PlugShellSafeHandle handle, Int32 param);

            [DllImport("tbplugswrapper", EntryPoint = "plugshell_InstanceGetGuidParam", CharSet = CharSet.Unicode)]
            public static extern Guid InstanceGetGuidParam(PlugShellSafeHandle handle, Int32 param);

            /// <summary>
            /// The plug path goes through the same custom string marshaller as the other path
            /// arguments; the four coordinates come back through out parameters and the int result
            /// signals success or failure.
            /// </summary>
            [DllImport("tbplugswrapper", EntryPoint = "plugshell_GetMPTAreaOfInterest", CharSet = CharSet.Unicode)]
            public static extern int GetMPTAreaOfInterest(PlugShellSafeHandle handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string plugPath, out double x1, out double x2, out double y1, out double y2);
        }
    }
}
