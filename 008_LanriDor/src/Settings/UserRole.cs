/*
 * The two user roles. Administrator is 0, so it is the enum's default value, and each role carries
 * a localized display-name key.
 */
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using System.Web;
using System.Security.Cryptography;
using IxvaTo.Common.Localization;
using LanriDor.Properties;
using System.Security.Claims;


namespace LanriDor.Settings
{
	public enum UserRole
	{
		[LocalizedName(typeof(Strings), "UserRole_Administrator")]
		Administrator = 0,
		[LocalizedName(typeof(Strings), "UserRole_Reader")]
		Reader,
	}
}
