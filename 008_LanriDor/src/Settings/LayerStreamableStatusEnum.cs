/*
 * A layer's streaming states, with fixed values 0 to 2. Each carries a LocalizedName attribute
 * giving its display-string key in Strings.
 */
using System.Xml.Serialization;
using LanriDor.SFSDataAdapters;
using LanriDor.Properties;

namespace LanriDor.Settings
{
	public enum LayerStreamableStatusEnum
	{
		[LocalizedName(typeof(Strings), "LayerStreamableStatusEnum_Ready")]
		Ready = 0,
		[LocalizedName(typeof(Strings), "LayerStreamableStatusEnum_Preparing")]
		Preparing = 1,
		[LocalizedName(typeof(Strings), "LayerStreamableStatusEnum_Error")]
		Error = 2
	}
}
