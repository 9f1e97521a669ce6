/*
 * Authenticates a username and password against a site's users held in SFSSettings, and returns
 * the user's SiteUserString, or null with loginFailReason saying why. The checks run in order:
 * site given, user found, password (unless noPasswordValidation), user active, date not expired.
 * The first failure stops the chain.
 */
using Settings=LanriDor.Settings;

namespace LanriDor.Security
{
    public class FormsDefaultSecurityProvider : ISFSSecurity
    {
        public string Authenticate(string site, string username, string password,out LoginFailReason loginFailReason, bool noPasswordValidation = false)
        {
            loginFailReason = LoginFailReason.None;
            if (site == null)
            {
                loginFailReason = LoginFailReason.SiteTargetUnknown;
                return null;
            }
            var user = LanriDor.Settings.SFSSettings.Instance.FindUserBySiteAndUsername(site, username);
            if (user != null)
            {
                // A wrong password reports UserNotFound, the same reason given for an unknown
                // user.
                if (!noPasswordValidation && !user.CatalogItem.CheckPassword(password) )
                {
                    loginFailReason = LoginFailReason.UserNotFound;
                    return null;
                }
                // IsUserActive and IsUserDateExpired set loginFailReason themselves through their
                // out parameter.
                if (!Settings.SFSSettings.Instance.IsUserActive(user , out loginFailReason))
                {
                    return null;
                }

                if (Settings.SFSSettings.Instance.IsUserDateExpired(user, out loginFailReason))
                {
                    return null;
                }
                return user.CatalogItem.SiteUserString;
            }
            loginFailReason = LoginFailReason.UserNotFound;
            return null;
        }
    }
}
