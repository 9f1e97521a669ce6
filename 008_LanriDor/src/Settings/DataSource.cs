using LanriDor.SFSDataAdapters;

namespace LanriDor.Settings;

/// <summary>
/// A layer's data source: its name, the data adapter type and the values its constructor takes.
/// Adapters are made through <see cref="DataAdapterReflectionHelper"/>.
/// </summary>
public class DataSource
{
    public string Name { get; set; }

    public string TypeName { get; set; }

    public string[] Values { get; set; }

    /// <summary>
    /// Whether the adapter reads its source on each request (its DataAdapter attribute; true without one).
    /// </summary>
    public bool Dynamic
    {
        get
        {
            Type type = TypeName == null ? null : Type.GetType(TypeName);
            return type == null || ((DataAdapterAttribute)Attribute.GetCustomAttribute(type, typeof(DataAdapterAttribute)))?.Dynamic != false;
        }
    }

    public T GetAdapterInstance<T>() where T : class
    {
        return new DataAdapterReflectionHelper(TypeName).GetAdapterInstance<T>(Values);
    }
}
