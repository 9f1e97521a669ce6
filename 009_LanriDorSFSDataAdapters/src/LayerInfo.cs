using System;
using System.Xml.Serialization;
using IxvaTo.Common;
using ThreeDML.FeatureLayer;
using LanriDor.SFSDataAdapters.Filter;
using IxvaTo.Common.Localization;


namespace LanriDor.SFSDataAdapters
{
  /// <summary>
  /// Serializable layer description; every member is settable and nothing is validated.
  /// </summary>
  [System.Serializable]
	public class LayerInfo
  {
    string _name;
    string _FullPath;
    string _id;

    /// <summary>
    /// Gets or sets the name of the layer
    /// </summary>
    public string Name
    {
      get { return this._name; }
      set { this._name = value; }
    }

    /// <summary>
    /// Gets or sets the full path to the layer
    /// </summary>
    public string FullPath 
    {
      get { return this._FullPath; }
      set { this._FullPath = value; }
    }

    /// <summary>
    /// Gets or sets the unique ID of the layer
    /// </summary>
    public string ID 
    {
      get { return this._id; }
      set { this._id = value; }
    }

    /// <summary>
    /// True if this layer supports edit functionality
    /// </summary>
    public bool IsTransactional 
    {
      get; set; 
    }

    public bool RefreshAdapterIfExists
    {
      get; set;
    }

    public bool SkipBBOXCalc
    {
      get; set;
    }

    /// <summary>
    /// FullPath stays null and IsTransactional false; the parameterless constructor uses empty
    /// strings for id and name.
    /// </summary>
    public LayerInfo(string id, string name)
    {
      _name = name;
      _id = id;
    }

    public LayerInfo(string id, string name, string exactFullPath)
    {
      _name = name;
      _id = id;
      this.FullPath = exactFullPath; 
    }

    public LayerInfo(string id, string name, string exactFullPath, bool isTransactional)
    {
      _name = name;
      _id = id;
      this.FullPath = exactFullPath;
      this.IsTransactional = isTransactional;
    }

    public LayerInfo() : this(string.Empty, string.Empty)
    {
    }
  }
}
