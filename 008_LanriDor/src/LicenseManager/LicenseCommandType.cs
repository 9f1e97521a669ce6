/*
 * License command kinds are numbered from 1, so the default value 0 matches no member.
 */
using System.Xml.Serialization;
using LanriDor.LicenseManager;
using IxvaTo.Common;

namespace LanriDor.LicenseManager
{
	public enum LicenseCommandType
	{
		Init = 1,
		Ping = 2,
		Terminate = 3,
	}
}
