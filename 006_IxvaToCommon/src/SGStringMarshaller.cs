/*
 * Two ICustomMarshaler implementations that move strings between managed and native code, using
 * UTF-16 on Windows and UTF-32 on other systems. SGStringBStrMarshaller only turns native strings
 * into managed ones and releases the native side. SGStringTCharMarshaller also allocates native
 * copies and frees them with FreeHGlobal. Its static StringToIntPtr, StringToBytes and FreeIntPtr
 * helpers let callers fill and release such buffers directly.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using IxvaTo;
using IxvaTo.Common.Localization;

namespace IxvaTo.Common
{
    //https://learn.microsoft.com/en-us/dotnet/standard/native-interop/customize-struct-marshaling
    public class SGStringBStrMarshaller : ICustomMarshaler
    {
        /// <summary>
        /// The runtime calls this static factory to obtain the marshaler; the cookie is ignored and
        /// each call returns a new instance.
        /// </summary>
        public static ICustomMarshaler GetInstance(string pstrCookie)
        {
            return new SGStringBStrMarshaller();
        }

        public void CleanUpManagedData(object ManagedObj)
        {
        }

        /// <summary>
        /// Windows frees with FreeBSTR; other systems hand the pointer back to the SGSHelper
        /// library.
        /// </summary>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Marshal.FreeBSTR(pNativeData);
                }
                else
                {
                    Methods.SLSysFreeString(pNativeData);
                }
            }
        }

        public int GetNativeDataSize()
        {
            // -1 tells the runtime that the marshaled type is not a value type with a fixed native
            // size.
            return -1;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            //only native-to-managed marshalling is supported
            throw new NotSupportedException();
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Marshal.PtrToStringUni(pNativeData);
            }

            // Reads the UTF-32 buffer in growing prefixes, four bytes more on each pass, until the
            // decoded text ends in a null character, then strips trailing nulls. For "ab", the
            // reads are 4, 8 and 12 bytes, and the 12-byte read ends with the terminator. The
            // pointer must lead to a null-terminated UTF-32 string.
            var step = sizeof(int);
            byte[] bytes;
            int length = step;
            string retVal = "";
            while (true)
            {
                bytes = new byte[length];
                Marshal.Copy(pNativeData, bytes, 0, length);
                retVal = Encoding.UTF32.GetString(bytes);
                if (retVal.EndsWith('\0'))
                {
                    return Regex.Replace(retVal, @"(\0)+$", "");
                }
                length += step;
            }
        }
    }


    //https://learn.microsoft.com/en-us/dotnet/standard/native-interop/customize-struct-marshaling
    public class SGStringTCharMarshaller : ICustomMarshaler
    {
        public static ICustomMarshaler GetInstance(string pstrCookie)
        {
            return new SGStringTCharMarshaller();
        }

        public void CleanUpManagedData(object ManagedObj)
        {
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            FreeIntPtr(pNativeData);
        }

        public int GetNativeDataSize()
        {
            return -1;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
                return IntPtr.Zero;
            if (managedObj is not string str)
                throw new ArgumentException(Localization.Localization.L._("SGStringMarshaller_Managed_Object_Must_Be_String"), nameof(managedObj));

            // Allocate unmanaged memory
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // StringToHGlobalUni writes a null-terminated UTF-16 copy, which FreeHGlobal
                // releases in CleanUpNativeData.
                return Marshal.StringToHGlobalUni(str);
            }
            else
            {
                // The appended null character becomes a four-byte UTF-32 terminator, so "ab" takes
                // 12 bytes.
                byte[] strBytes = Encoding.UTF32.GetBytes(str + "\0");
                IntPtr ptr = Marshal.AllocHGlobal(strBytes.Length);
                Marshal.Copy(strBytes, 0, ptr, strBytes.Length);
                return ptr;
            }
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Marshal.PtrToStringUni(pNativeData);
            }

            // Same growing-prefix UTF-32 read as in SGStringBStrMarshaller.
            var step = sizeof(int);
            byte[] bytes;
            int length = step;
            string retVal = "";
            while (true)
            {
                bytes = new byte[length];
                Marshal.Copy(pNativeData, bytes, 0, length);
                retVal = Encoding.UTF32.GetString(bytes);
                if (retVal.EndsWith('\0'))
                {
                    return Regex.Replace(retVal, @"(\0)+$", "");
                }
                length += step;
            }
        }

        public static void StringToIntPtr(string s, ref IntPtr p)
        {
            if (s == null)
            {
                p = IntPtr.Zero;
            }
            else
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    var buffer = StringToBytes(s);
                    Array.Resize(ref buffer, buffer.Length + 2);
                    // p is allocated only when it is IntPtr.Zero. A non-zero p must already point
                    // to a buffer at least as large as the bytes written: the UTF-16 bytes plus
                    // two zero bytes for the terminator.
                    if (p == IntPtr.Zero)
                    {
                        p = Marshal.AllocHGlobal(buffer.Length);
                    }
                    Marshal.Copy(buffer, 0, p, buffer.Length);
                }
                else
                {
                    // Here the text gets a null character and then four more zero bytes, so "ab"
                    // becomes 16 bytes: 8 for the letters and two 4-byte terminators.
                    var sNullTerminated = s + "\0";
                    var buffer = StringToBytes(sNullTerminated);
                    Array.Resize(ref buffer, buffer.Length + 4);
                    if (p == IntPtr.Zero)
                    {
                        p = Marshal.AllocHGlobal(buffer.Length);
                    }
                    Marshal.Copy(buffer, 0, p, buffer.Length);
                }
            }
        }

        public static byte[] StringToBytes(string s)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // No terminator is added here; the bytes are UTF-16 little-endian on Windows and
                // UTF-32 little-endian elsewhere.
                return Encoding.Unicode.GetBytes(s);
            }

            return Encoding.UTF32.GetBytes(s);
        }

        public static void FreeIntPtr(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                // Meant for memory from AllocHGlobal or StringToHGlobalUni, as this class
                // allocates it; Zero is ignored.
                Marshal.FreeHGlobal(pNativeData);
            }
        }
    }
}
