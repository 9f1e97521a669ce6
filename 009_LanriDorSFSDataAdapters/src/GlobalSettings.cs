/*
 * Static, process-wide name-to-value settings map, null until some caller assigns it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanriDor.SFSDataAdapters
{
  public class GlobalSettings
  {
    public static Dictionary<string, object> Settings { get; set; }
  }
}
