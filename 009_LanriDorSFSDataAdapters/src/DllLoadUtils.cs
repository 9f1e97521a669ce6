using System;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Abstraction over native library loading. A handle returned by LoadLibrary is released with
    /// FreeLibrary, and GetProcAddress looks up exports in it.
    /// </summary>
    interface DllLoadUtils
    {
        /// <summary>
        /// Load the library
        /// </summary>
        /// <param name="fileName">The fileName</param>
        IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Free the library
        /// </summary>
        /// <param name="handle">The dll handle</param>
        public void FreeLibrary(IntPtr handle);

        /// <summary>
        /// Returns the address of a exported method.
        /// </summary>
        /// <param name="dllHandle">The dll handle</param>
        /// <param name="name">The method name.</param>
        public IntPtr GetProcAddress(IntPtr dllHandle, string name);
    }
}
