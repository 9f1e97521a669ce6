/*
 * Declares four creatable COM classes in which every method is an extern stub that the runtime
 * routes to a native COM object, so all behaviour lives in the native component while callers make
 * ordinary C# calls. Each class pairs a class identifier, used for creation, with an events
 * interface, used for callbacks. All four share one call shape: open a project by URL, attach or
 * detach event handlers by name, and read or write settings either by string name or by integer
 * code. Strings cross the boundary as BSTRs and object arguments and results as VARIANTs, so every
 * value passed must be one the COM marshaller can convert. SGWorld80Class alone differs, taking a
 * save flag when setting an option and adding a CreateInstance method.
 */
namespace TerraExplorerX
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Because of ComImport with this Guid and FCanCreate, `new SGWorld70Class()` asks COM to
    /// create the object registered under that class identifier, and throws a COMException if it is
    /// not registered. ClassInterface None exposes no generated class interface, so members are
    /// reached through the implemented interfaces. The ComSourceInterfaces string is a
    /// null-separated list of event interface names ended by a double null, and here it names a
    /// single interface.
    /// </summary>
    [ComImport, Guid("3a4f919a-65a8-11d5-85c1-0001023952c1"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("TerraExplorerX._ISGWorld70Events\0\0"), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class SGWorld70Class : ISGWorld70, SGWorld70, _ISGWorld70Events_Event
    {
        /// <summary>
        /// InternalCall with the Runtime code type marks a body that the CLR supplies. The call is
        /// forwarded to the COM object through its interface, and a failing HRESULT from the native
        /// side surfaces as an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Open([MarshalAs(UnmanagedType.BStr), In] string ProjectURL);
        /// <summary>
        /// The handler is typed object and marshalled as a VARIANT, so the native side decides
        /// which kinds of handler it accepts. DetachEvent below takes the same two arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AttachEvent([MarshalAs(UnmanagedType.BStr), In] string bstrEventName, [MarshalAs(UnmanagedType.Struct), In] object dispFunc);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void DetachEvent([MarshalAs(UnmanagedType.BStr), In] string bstrEventName, [MarshalAs(UnmanagedType.Struct), In] object dispFunc);
        /// <summary>
        /// Options are addressed by string name. The VARIANT result arrives as whatever managed
        /// type the variant held, so callers must cast it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object GetOptionParam([MarshalAs(UnmanagedType.BStr), In] string paramName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetOptionParam([MarshalAs(UnmanagedType.BStr), In] string paramName, [MarshalAs(UnmanagedType.Struct), In] object paramVal);
        /// <summary>
        /// SetParam and GetParam address settings by integer code instead of by name, and the
        /// meaning of each code is defined by the native object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetParam([In] int Code, [MarshalAs(UnmanagedType.Struct), In] object Param);
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object GetParam([In] int Code);
        /// <summary>
        /// Param1 and Param2 are optional and default to a boxed 0. For example, SetParamEx(code)
        /// sends two integer-zero VARIANTs, and SetParamEx(code, x) sends x followed by 0. Unlike
        /// SetParam, this method returns a VARIANT result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object SetParamEx([In] int Code, [MarshalAs(UnmanagedType.Struct), Optional, DefaultParameterValue(0), In] object Param1, [Optional, In, DefaultParameterValue(0), MarshalAs(UnmanagedType.Struct)] object Param2);
    }

    /// <summary>
    /// Has the same members and marshalling as SGWorld70Class but its own class identifier and
    /// events interface. Creating it therefore needs that identifier registered, independently of
    /// the other classes.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate), Guid("3a4f919e-65a8-11d5-85c1-0001023952c1"), ComSourceInterfaces("TerraExplorerX._ISGWorld73Events\0\0"), ClassInterface(ClassInterfaceType.None)]
    public class SGWorld73Class : ISGWorld73, SGWorld73, _ISGWorld73Events_Event
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Open([MarshalAs(UnmanagedType.BStr), In] string ProjectURL);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AttachEvent([In, MarshalAs(UnmanagedType.BStr)] string bstrEventName, [MarshalAs(UnmanagedType.Struct), In] object dispFunc);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void DetachEvent([In, MarshalAs(UnmanagedType.BStr)] string bstrEventName, [In, MarshalAs(UnmanagedType.Struct)] object dispFunc);
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object GetOptionParam([MarshalAs(UnmanagedType.BStr), In] string paramName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetOptionParam([In, MarshalAs(UnmanagedType.BStr)] string paramName, [MarshalAs(UnmanagedType.Struct), In] object paramVal);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetParam([In] int Code, [MarshalAs(UnmanagedType.Struct), In] object Param);
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object GetParam([In] int Code);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object SetParamEx([In] int Code, [Optional, DefaultParameterValue(0), In, MarshalAs(UnmanagedType.Struct)] object Param1, [MarshalAs(UnmanagedType.Struct), DefaultParameterValue(0), Optional, In] object Param2);
    }

    /// <summary>
    /// Has a member list identical to the two classes above; only the class identifier and the
    /// named events interface differ.
    /// </summary>
    [ComImport, Guid("3a4f919f-65a8-11d5-85c1-0001023952c1"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("TerraExplorerX._ISGWorld74Events\0\0")]
    public class SGWorld74Class : ISGWorld74, SGWorld74, _ISGWorld74Events_Event
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Open([MarshalAs(UnmanagedType.BStr), In] string ProjectURL);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AttachEvent([In, MarshalAs(UnmanagedType.BStr)] string bstrEventName, [MarshalAs(UnmanagedType.Struct), In] object dispFunc);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void DetachEvent([In, MarshalAs(UnmanagedType.BStr)] string bstrEventName, [MarshalAs(UnmanagedType.Struct), In] object dispFunc);
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object GetOptionParam([In, MarshalAs(UnmanagedType.BStr)] string paramName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetOptionParam([MarshalAs(UnmanagedType.BStr), In] string paramName, [MarshalAs(UnmanagedType.Struct), In] object paramVal);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetParam([In] int Code, [MarshalAs(UnmanagedType.Struct), In] object Param);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetParam([In] int Code);
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern object SetParamEx([In] int Code, [Optional, In, DefaultParameterValue(0), MarshalAs(UnmanagedType.Struct)] object Param1, [DefaultParameterValue(0), Optional, In, MarshalAs(UnmanagedType.Struct)] object Param2);
    }

    /// <summary>
    /// This is the only class here whose SetOptionParam takes a third parameter and which has
    /// CreateInstance. Code that uses either of those must hold an SGWorld80Class or one of its
    /// interfaces rather than one of the other classes.
    /// </summary>
    [ComImport, Guid("3a4f91a0-65a8-11d5-85c1-0001023952c1"), TypeLibType(TypeLibTypeFlags.FCanCreate), ComSourceInterfaces("TerraExplorerX._ISGWorld80Events\0\0"), ClassInterface(ClassInterfaceType.None)]
    public class SGWorld80Class : ISGWorld80, SGWorld80, _ISGWorld80Events_Event
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Open([MarshalAs(UnmanagedType.BStr), In] string ProjectURL);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AttachEvent([In, MarshalAs(UnmanagedType.BStr)] string bstrEventName, [In, MarshalAs(UnmanagedType.Struct)] object dispFunc);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void DetachEvent([MarshalAs(UnmanagedType.BStr), In] string bstrEventName, [MarshalAs(UnmanagedType.Struct), In] object dispFunc);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetOptionParam([MarshalAs(UnmanagedType.BStr), In] string paramName);
        /// <summary>
        /// bSave defaults to false, so a two-argument call written for the other classes still
        /// compiles against this one and passes false. What saving does is left to the native
        /// object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetOptionParam([MarshalAs(UnmanagedType.BStr), In] string paramName, [MarshalAs(UnmanagedType.Struct), In] object paramVal, [In] bool bSave=false);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetParam([In] int Code, [MarshalAs(UnmanagedType.Struct), In] object Param);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetParam([In] int Code);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object SetParamEx([In] int Code, [Optional, In, DefaultParameterValue(0), MarshalAs(UnmanagedType.Struct)] object Param1, [MarshalAs(UnmanagedType.Struct), Optional, DefaultParameterValue(0), In] object Param2);
        /// <summary>
        /// Takes a class identifier as a string and returns the created object as a raw IUnknown
        /// wrapped for managed use. The caller must cast the result to a COM interface before
        /// calling anything on it, and a failing native call is thrown as an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        public virtual extern object CreateInstance([In, MarshalAs(UnmanagedType.BStr)] string clsid);
    }
}
