using System;
using System.Runtime.InteropServices;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Loads native libraries on Linux through the runtime's loader (dlopen, dlsym, dlclose).
    /// Failures give IntPtr.Zero, as LoadLibrary and GetProcAddress do on Windows.
    /// </summary>
    public class DllLoadUtilsLinux : DllLoadUtils
    {
        public IntPtr LoadLibrary(string fileName)
        {
            NativeLibrary.TryLoad(fileName, out IntPtr handle);
            return handle;
        }

        public void FreeLibrary(IntPtr handle)
        {
            NativeLibrary.Free(handle);
        }

        public IntPtr GetProcAddress(IntPtr dllHandle, string name)
        {
            NativeLibrary.TryGetExport(dllHandle, name, out IntPtr address);
            return address;
        }
    }
}
