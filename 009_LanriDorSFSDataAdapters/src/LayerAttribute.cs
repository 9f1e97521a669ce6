/*
 * Describes one layer field: its name, original name, type, a selection flag and an open property
 * bag. Equality compares Name, Selected and Type only, ignoring OrigName and Properties. The hash
 * uses Name alone, so equal instances hash alike.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml;
namespace LanriDor.SFSDataAdapters
{
  public static class LayerAttributeProperties
  {
    /// <summary>
    /// Key used in a LayerAttribute's Properties dictionary.
    /// </summary>
    public static readonly string Mesh_FeatureLayer_Index = "Mesh_FeatureLayer_Index";
  }

  [System.Serializable]
	[SuppressMessage("Microsoft.Usage", "CA2225:OperatorOverloadsHaveNamedAlternates")]
  public class LayerAttribute
  {
    public LayerAttribute():this(string.Empty, LayerAttributeType.Unknown)
    {
    }

    public LayerAttribute(string name, LayerAttributeType type)
      : this(name, type, true)
    {
    }

    public LayerAttribute(string name, LayerAttributeType type, bool selected)
    {
      this.Name = name;
      this.OrigName = name;
      this.Type = type;
      this.Selected = selected;
      this.Properties = new SerializableStringDictionary<object>();
    }
    string _Name;
    public string Name
    {
      get
      {
        return _Name;
      }
      set
      {
        // Every assigned name is XML-encoded, so "my field" is stored as "my_x0020_field".
        // OrigName is set only by the constructor and keeps the unencoded text.
        _Name = XmlConvert.EncodeName(value);
      }
    }
    public string OrigName { get; set; } 

    public LayerAttributeType Type { get; set; }
    public bool Selected { get; set; }
    public SerializableStringDictionary<object> Properties { get; set; }
    #region Operators
    public static bool operator ==(LayerAttribute left, LayerAttribute right)
		{
      if (object.Equals(left, null) && object.Equals(right, null))
        return true;
      if (object.Equals(left, null))
        return false;
      if (object.Equals(right, null))
        return false;
      return left.Name == right.Name &&
             left.Selected == right.Selected &&
             left.Type == right.Type;
		}

    public static bool operator !=(LayerAttribute left, LayerAttribute right)
		{
			return !(left == right);
		}
    
		public override bool Equals(object obj)
		{
			return this == (obj as LayerAttribute);
		}

    public override int GetHashCode()
    {
      return this.Name.GetHashCode();
    }
		#endregion Operators
	}
}
