/*
 * Converts a path to UNC form through the native tbplugswrapper library, which the static
 * constructor initialises once before the first conversion.
 */
using System.Runtime.InteropServices;
using IxvaTo.Common;

namespace Catalog.TBImports {
    public static class UNCHelper {
        /// <summary>
        /// Runs once before first use; if unc_Init throws, every later use of the class throws
        /// TypeInitializationException.
        /// </summary>
        static UNCHelper() {
            NativeMethods.unc_Init();
        }

        public static string ConvertPathToUNC(string path) {
            return NativeMethods.unc_ToUnc(path);                      
        }

        private static class NativeMethods {
            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            public static extern void unc_Init();

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))]
            public static extern string unc_ToUnc([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string path);
        }
    }
}
