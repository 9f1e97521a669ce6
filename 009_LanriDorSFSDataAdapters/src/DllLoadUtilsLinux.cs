using System;
using System.Runtime.InteropServices;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Loads native libraries on Linux through the runtime's loader (dlopen, dlsym, dlclose).
    /// Failures give IntPtr.Zero, as LoadLibrary and GetProcAddress do on Windows; a bare name is
    /// looked for beside the application first, as LoadLibrary does.
    /// </summary>
    public class DllLoadUtilsLinux : DllLoadUtils
    {
        public IntPtr LoadLibrary(string fileName)
        {
            if (!NativeLibrary.TryLoad(System.IO.Path.Combine(AppContext.BaseDirectory, fileName), out IntPtr handle))
                NativeLibrary.TryLoad(fileName, out handle);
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
