using System;
using System.Runtime.InteropServices;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Implements prototypes of kernel functions to manipulated DLLs.
    /// </summary>
    public class DllLoadUtilsWindows : DllLoadUtils
    {
        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/api/libloaderapi/nf-libloaderapi-loadlibraryw
        /// </summary>
        /// <param name="fileName">Filed name the lib should be loaded before.</param>
        /// <returns>Win32 handle of the library.</returns>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(
            string fileName);

        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/api/libloaderapi/nf-libloaderapi-getprocaddress
        /// </summary>
        /// <param name="handle">The DLL module that contains the function or variable.</param>
        /// <param name="procedureName">ANSI string containing the function or variable name.</param>
        /// <returns>Pointer for the procedure.</returns>
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/api/libloaderapi/nf-libloaderapi-freelibrary
        /// </summary>
        /// <param name="handle">Handle to the loaded library module.</param>
        /// <returns>True if library successfully freed.</returns>
        [DllImport("kernel32")]
        private static extern int FreeLibrary(IntPtr handle);

        /// <summary>
        /// Explicit interface implementations, reachable only through a DllLoadUtils reference.
        /// </summary>
        void DllLoadUtils.FreeLibrary(nint handle)
        {
            // The success result of FreeLibrary is discarded.
            FreeLibrary(handle);
        }

        nint DllLoadUtils.GetProcAddress(nint dllHandle, string name)
        {
            // Default ANSI marshalling matches kernel32's only, ANSI, GetProcAddress. Returns zero
            // when the name is not exported.
            return GetProcAddress(dllHandle, name);
        }

        nint DllLoadUtils.LoadLibrary(string fileName)
        {
            // CharSet.Unicode binds to LoadLibraryW. Zero means failure, with the code in
            // Marshal.GetLastWin32Error.
            return LoadLibrary(fileName);
        }
    }
}
