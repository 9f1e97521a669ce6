/*
 * Declares COM interop interfaces through which managed code drives an unmanaged automation
 * object: six collection interfaces that enumerate, index, count, add by string ID and clear, and
 * nine codec interfaces that report a name, read and write a quality value and can open a
 * configuration dialog. Every interface here is ComImport, so the runtime supplies the
 * implementation and forwards each call to the native object. Managed code gets an instance by
 * casting a COM object, which runs QueryInterface with the interface's Guid. Interfaces within
 * each group share members but differ in GUID, so a cast succeeds only for the IIDs the object
 * implements; otherwise it throws InvalidCastException.
 */
namespace TerraExplorerX
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// No InterfaceType attribute is given, so the runtime treats this interface as dual and binds
    /// calls through the vtable. The declaration order of the members must match the native layout
    /// exactly; reordering, removing or inserting a member sends calls to the wrong slot.
    /// </summary>
    [ComImport, Guid("92C217B4-16AF-40E4-828F-39098D8326B8"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface IClipboard701 : System.Collections.IEnumerable
    {
        /// <summary>
        /// The custom marshaler wraps the native IEnumVARIANT in a managed IEnumerator, which is
        /// what lets foreach walk the collection. The new modifier redeclares the inherited
        /// IEnumerable method so it occupies its own slot here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        /// <summary>
        /// DispId 0 marks this indexer as the default member for late-bound callers. The index goes
        /// out as a VARIANT, so an int or a string can be passed, and the native object decides
        /// which kinds it accepts. The result comes back as a VARIANT unboxed into object, so
        /// callers must cast it.
        /// </summary>
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; }
        /// <summary>
        /// Each read is a separate call into the native object, so read it once into a local before
        /// looping by index.
        /// </summary>
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        /// <summary>
        /// The ID is marshaled as a BSTR that the runtime allocates and frees around the call, so
        /// the managed string stays the caller's; a null string is passed as a null BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddObject([In, MarshalAs(UnmanagedType.BStr)] string ObjectID);
        /// <summary>
        /// This is the last slot in the layout, so any new member must be appended after it rather
        /// than inserted above.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RemoveAll();
    }

    /// <summary>
    /// Same members and slot order as IClipboard701, but a distinct GUID. The two managed types are
    /// unrelated, so an object cast to one cannot be passed where the other is expected.
    /// </summary>
    [ComImport, Guid("E42E7952-2A61-4844-9763-6C4D0EB0DA2C"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface IClipboard71 : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; }
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddObject([In, MarshalAs(UnmanagedType.BStr)] string ObjectID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RemoveAll();
    }

    /// <summary>
    /// Identical layout again under its own IID, so the slot-order rule from IClipboard701 applies
    /// here unchanged.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable), Guid("E7970193-C43C-4FAB-B4F6-D95BBAFFD59D")]
    public interface IClipboard73 : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; }
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddObject([In, MarshalAs(UnmanagedType.BStr)] string ObjectID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RemoveAll();
    }

    /// <summary>
    /// Another copy of the collection layout. Casting succeeds only if the native object answers
    /// QueryInterface for this GUID.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable), Guid("30CCC90A-0A48-4D2B-BE01-06E08A1C09A3")]
    public interface IClipboard74 : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; }
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddObject([In, MarshalAs(UnmanagedType.BStr)] string ObjectID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RemoveAll();
    }

    /// <summary>
    /// Same collection contract. Members are inherited from nothing but IEnumerable, so the
    /// indexer, Count, AddObject and RemoveAll must all be declared here in order.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable), Guid("85D3F6D9-26EF-4651-8C03-A417607A54E9")]
    public interface IClipboard80 : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; }
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddObject([In, MarshalAs(UnmanagedType.BStr)] string ObjectID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RemoveAll();
    }

    /// <summary>
    /// Last collection interface. Its enumerator and indexer marshal exactly as described for
    /// IClipboard701.
    /// </summary>
    [ComImport, Guid("E9081234-7C91-4182-B116-3F8B7F936E75"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface IClipboard81 : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(0)]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Struct)] get; }
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddObject([In, MarshalAs(UnmanagedType.BStr)] string ObjectID);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void RemoveAll();
    }

    /// <summary>
    /// Codec interface without IsWmv. Quality is the sixth member and carries DispId 0x60020005;
    /// the interfaces that declare IsWmv before Quality use 0x60020006 instead.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable), Guid("84CE9E0C-65AD-11D5-85C1-0001023952C1")]
    public interface ICodecInfo6
    {
        /// <summary>
        /// Query this before writing Quality; the interface does not enforce the answer, and how a
        /// write is handled when it is false is up to the native object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        /// <summary>
        /// This is a synchronous COM call, so it returns only after the native method does; call it
        /// from the thread that owns the UI.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        /// <summary>
        /// Gives a value that can be written back through Quality to restore the native default.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        /// <summary>
        /// The native BSTR is copied into a managed string and freed by the marshaler, so nothing
        /// needs releasing by hand.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        /// <summary>
        /// The getter and setter share one DispId; late-bound callers pick between them by the
        /// property-get or property-put dispatch flag.
        /// </summary>
        [DispId(0x60020005)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Same layout and DispIds as ICodecInfo6 under a different IID.
    /// </summary>
    [ComImport, Guid("FD765AF5-6982-4E41-94DC-2464CD243CA4"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo61
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [DispId(0x60020005)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Matches ICodecInfo6 member for member, so Quality again sits at 0x60020005.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable), Guid("2F674705-1755-43C3-A2F9-97929F250476")]
    public interface ICodecInfo65
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [DispId(0x60020005)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Last interface with the five-method layout; from ICodecInfo70 on, IsWmv occupies the slot
    /// before Quality.
    /// </summary>
    [ComImport, Guid("CAD76246-B1AF-4527-B5BF-697549406FC4"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo66
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [DispId(0x60020005)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Adds IsWmv as the sixth slot, which shifts Quality to the seventh slot and DispId
    /// 0x60020006. Code written for ICodecInfo6 cannot simply be retargeted to this interface
    /// without accounting for that shift.
    /// </summary>
    [ComImport, Guid("60869632-11E7-440E-9F9B-6CCE942A4B2C"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo70
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        /// <summary>
        /// Must stay directly before Quality; moving it would swap the vtable slots for this method
        /// and the Quality accessors.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsWmv();
        [DispId(0x60020006)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Same six-method layout as ICodecInfo70 with its own GUID.
    /// </summary>
    [ComImport, Guid("D03A00F5-49BB-4ABA-B549-09187DB4BAAF"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo701
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsWmv();
        [DispId(0x60020006)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Identical to ICodecInfo70 apart from the IID.
    /// </summary>
    [ComImport, Guid("F91167C2-FB5A-4460-9BDD-E31FC75F6D1E"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo71
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsWmv();
        [DispId(0x60020006)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Follows the IsWmv layout, so Quality is reached through DispId 0x60020006.
    /// </summary>
    [ComImport, Guid("70D4163F-2EBD-43A1-AF45-A599F48695E1"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo73
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsWmv();
        [DispId(0x60020006)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }

    /// <summary>
    /// Last codec interface. Its slots and DispIds match ICodecInfo70, and only the GUID decides
    /// whether a cast succeeds.
    /// </summary>
    [ComImport, Guid("510D8D61-C178-459D-886E-24331561354E"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDispatchable)]
    public interface ICodecInfo74
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanSetQuality();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsConfigurable();
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowConfigDialog();
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDefaultQuality();
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetName();
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool IsWmv();
        [DispId(0x60020006)]
        double Quality { [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] set; }
    }
}
