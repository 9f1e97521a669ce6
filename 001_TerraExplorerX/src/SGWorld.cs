namespace TerraExplorerX
{
    // The interfaces that the SGWorld classes of Interop.TerraExplorerX.2.cs implement, with the
    // members those classes carry. No interface ID of the viewer's type library is known here, so
    // they are declared as plain interfaces; the viewer's COM server is not part of this build.

    public interface ISGWorld70
    {
        void Open(string ProjectURL);
        void AttachEvent(string bstrEventName, object dispFunc);
        void DetachEvent(string bstrEventName, object dispFunc);
        object GetOptionParam(string paramName);
        void SetOptionParam(string paramName, object paramVal);
        void SetParam(int Code, object Param);
        object GetParam(int Code);
        object SetParamEx(int Code, object Param1, object Param2);
    }

    /// <summary>
    /// Events of the SGWorld70 class; handlers are attached by name through AttachEvent.
    /// </summary>
    public interface _ISGWorld70Events_Event
    {
    }

    public interface SGWorld70 : ISGWorld70, _ISGWorld70Events_Event
    {
    }

    public interface ISGWorld73
    {
        void Open(string ProjectURL);
        void AttachEvent(string bstrEventName, object dispFunc);
        void DetachEvent(string bstrEventName, object dispFunc);
        object GetOptionParam(string paramName);
        void SetOptionParam(string paramName, object paramVal);
        void SetParam(int Code, object Param);
        object GetParam(int Code);
        object SetParamEx(int Code, object Param1, object Param2);
    }

    /// <summary>
    /// Events of the SGWorld73 class; handlers are attached by name through AttachEvent.
    /// </summary>
    public interface _ISGWorld73Events_Event
    {
    }

    public interface SGWorld73 : ISGWorld73, _ISGWorld73Events_Event
    {
    }

    public interface ISGWorld74
    {
        void Open(string ProjectURL);
        void AttachEvent(string bstrEventName, object dispFunc);
        void DetachEvent(string bstrEventName, object dispFunc);
        object GetOptionParam(string paramName);
        void SetOptionParam(string paramName, object paramVal);
        void SetParam(int Code, object Param);
        object GetParam(int Code);
        object SetParamEx(int Code, object Param1, object Param2);
    }

    /// <summary>
    /// Events of the SGWorld74 class; handlers are attached by name through AttachEvent.
    /// </summary>
    public interface _ISGWorld74Events_Event
    {
    }

    public interface SGWorld74 : ISGWorld74, _ISGWorld74Events_Event
    {
    }

    public interface ISGWorld80
    {
        void Open(string ProjectURL);
        void AttachEvent(string bstrEventName, object dispFunc);
        void DetachEvent(string bstrEventName, object dispFunc);
        object GetOptionParam(string paramName);
        void SetOptionParam(string paramName, object paramVal, bool bSave = false);
        void SetParam(int Code, object Param);
        object GetParam(int Code);
        object SetParamEx(int Code, object Param1, object Param2);
        object CreateInstance(string clsid);
    }

    /// <summary>
    /// Events of the SGWorld80 class; handlers are attached by name through AttachEvent.
    /// </summary>
    public interface _ISGWorld80Events_Event
    {
    }

    public interface SGWorld80 : ISGWorld80, _ISGWorld80Events_Event
    {
    }
}
