/*
 * Maps a layer block to the relative path of its cached XML file, in a layout chosen by cache
 * version. Version 0 names folders and files through a native printf wrapper in SGSHelper, and
 * versions 1 to 3 use .NET invariant formatting rounded to six decimals. In both layouts, each
 * folder level is one multiple of FOLDER_STEP, so deeper blocks nest under the coarser blocks that
 * contain them. The static constructor sets up how the native helper is found before any name is
 * formatted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor
{
    /// <summary>
    /// This class provide functions to map block to filename
    /// </summary>
    public static class FileNameManager
    {
        /// <summary>
        /// Depth between folder levels, e.g. a block at level 12 lies under one folder for level 5
        /// and one for level 10.
        /// </summary>
        private const int FOLDER_STEP = 5;

        /// <summary>
        /// For any import name ending in "SGSHelper" on a non-Windows system, this loads
        /// "SGSHelper" through the assembly's search path. Returning IntPtr.Zero hands every other
        /// case back to the default resolution.
        /// </summary>
        static FileNameManager()
        {
            // Outside Windows the helper is libSGSHelper beside the server, not in an x86 or x64 folder.
            NativeLibrary.SetDllImportResolver(typeof(FileNameManager).Assembly, (name, assembly, path) =>
                name.EndsWith("SGSHelper", StringComparison.Ordinal) && !OperatingSystem.IsWindows() ? NativeLibrary.Load("SGSHelper", assembly, path) : IntPtr.Zero);
        }

        /// <summary>
        /// Gets the relative path to layerBlock.xml.
        /// </summary>
        /// <param name="layerBlock">The layer block.</param>
        /// <returns>Relative path to block</returns>
        public static string GetBlockPath(LayerBlock layerBlock, int version)
        {
            // Versions 1, 2 and 3 share one layout. Any other version throws NotSupportedException
            // with a localized message that contains the version.
            switch (version)
            {
                case 0:
                    return GetBlockPath_v0(layerBlock);
                case 1:
                case 2:
                case 3:
                    return GetBlockPath_v1(layerBlock);

                default:
                    throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture,
                   Localization.L._("UnsupportedCacheVersion"), version));
            }
        }

        private static string GetBlockPath_v0(LayerBlock layerBlock)
        {
            // Each coordinate is passed through the native "%lf" text and parsed back, so the
            // numbers used for the grid lookups below are exactly the ones that appear in the
            // names.
            layerBlock = new LayerBlock(
                    Double.Parse(ToTEExplorerString(layerBlock.x1), CultureInfo.InvariantCulture),
                    Double.Parse(ToTEExplorerString(layerBlock.y1), CultureInfo.InvariantCulture),
                    Double.Parse(ToTEExplorerString(layerBlock.x2), CultureInfo.InvariantCulture),
                    Double.Parse(ToTEExplorerString(layerBlock.y2), CultureInfo.InvariantCulture),
                    layerBlock.IsLatLon);

            double level = layerBlock.Level;
            string relativePath = string.Empty;
            for (int i = FOLDER_STEP; i <= level; i += FOLDER_STEP)
            {

                // Folders take the corner of the enclosing box at level i, not of the block
                // itself.
                LayerBlock block = WorldGeometry.GetBoundingBoxForLevel(layerBlock, i);
                relativePath = Path.Combine(
                    relativePath,
                    i.ToString() + "_" + ToTEExplorerString(block.x1) + "_" + ToTEExplorerString(block.y1));
            }
            // "%lf" prints six decimals, so a coordinate of 34.5 appears as "34.500000" in v0
            // names.
            string blockFilename = level.ToString() + "_" +
                        ToTEExplorerString(layerBlock.x1) + "_" +
                        ToTEExplorerString(layerBlock.y1) + "_" +
                        ToTEExplorerString(layerBlock.x2) + "_" +
                        ToTEExplorerString(layerBlock.y2) + ".xml";
            return Path.Combine(relativePath, blockFilename);
        }

        private static string GetBlockPath_v1(LayerBlock layerBlock)
        {
            double level = layerBlock.Level;
            string relativePath = string.Empty;
            for (int i = FOLDER_STEP; i <= level; i += FOLDER_STEP)
            {
                // Unlike v0, v1 snaps the block to the level-i grid.
                LayerBlock block = WorldGeometry.SnapToGridOnLevel(layerBlock, i);
                relativePath = Path.Combine(
                    relativePath,
                    i.ToString() + "_" + Math.Round(block.x1, 6).ToString(CultureInfo.InvariantCulture) + "_" + Math.Round(block.y1, 6).ToString(CultureInfo.InvariantCulture));
            }
            // Invariant ToString drops trailing zeros, so 34.5 gives "34.5" here, compared with
            // "34.500000" in v0.
            string blockFilename = level.ToString() + "_" +
                Math.Round(layerBlock.x1, 6).ToString(CultureInfo.InvariantCulture) + "_" +
                Math.Round(layerBlock.y1, 6).ToString(CultureInfo.InvariantCulture) + "_" +
                Math.Round(layerBlock.x2, 6).ToString(CultureInfo.InvariantCulture) + "_" +
                Math.Round(layerBlock.y2, 6).ToString(CultureInfo.InvariantCulture) + ".xml";
            return Path.Combine(relativePath, blockFilename);
        }

        private static string ToTEExplorerString(double x)
        {
            StringBuilder sb = new StringBuilder(20);
            // A 4-byte pointer means a 32-bit process, which needs the x86 build of the helper.
            // Any other size uses the x64 build.
            if (IntPtr.Size == 4) // 32-bit
                NativeMethods.swprintf32(sb, "%lf", x);
            else
                NativeMethods.swprintf64(sb, "%lf", x);
            return sb.ToString();
        }

        class NativeMethods
        {
            /// <summary>
            /// Both imports call the same entry point and differ only in library folder. The format
            /// string goes through a custom marshaler from IxvaTo.Common.
            /// </summary>
            [DllImport("x86\\SGSHelper", EntryPoint = "swprintf_wrapper", CharSet = CharSet.Unicode)]
            public static extern void swprintf32(StringBuilder buffer,
                [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = 
                    "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common, Version=8.5.0.51207, Culture=neutral, PublicKeyToken=null")] 
                string format, double x);

            [DllImport("x64\\SGSHelper", EntryPoint = "swprintf_wrapper", CharSet = CharSet.Unicode)]
            public static extern void swprintf64(StringBuilder buffer,
                [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = 
                    "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common, Version=8.5.0.51207, Culture=neutral, PublicKeyToken=null")] 
                string format, double x);

            private NativeMethods()
            {
            }
        }
    }
}
