using LanriDor.SFSDataAdapters;

namespace LanriDor.Settings;

/// <summary>
/// A layer's data source: its name, the data adapter type and the values its constructor takes.
/// Adapters are made through <see cref="DataAdapterReflectionHelper"/>.
/// </summary>
public class DataSource
{
    public string Name { get; set; }

    public string DataAdapterClassName { get; set; }

    public string[] ConnectionParameters { get; set; }

    /// <summary>
    /// Whether the adapter reads its source on each request (its DataAdapter attribute; true without one).
    /// </summary>
    public bool Dynamic
    {
        get
        {
            Type type = DataAdapterClassName == null ? null : Type.GetType(DataAdapterClassName);
            return type == null || ((DataAdapterAttribute)Attribute.GetCustomAttribute(type, typeof(DataAdapterAttribute)))?.Dynamic != false;
        }
    }

    public T GetAdapterInstance<T>() where T : class
    {
        return new DataAdapterReflectionHelper(DataAdapterClassName).GetAdapterInstance<T>(ConnectionParameters);
    }
}
