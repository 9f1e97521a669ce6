/*
 * Declares a site-scoped credential check that returns a string on success and reports why a login
 * failed through a LoginFailReason out value.
 */
namespace LanriDor.Security;

public interface ISFSSecurity
{
    public string? Authenticate(string? site, string? username, string? password, out LoginFailReason loginFailReason, bool noPasswordCheck = false);
}

public enum LoginFailReason
{
    None,
    Password,
    UserNotActive,
    GroupNotActive,
    SiteNotActive,
    UserExpired,
    GroupExpired,
    SiteExpired,
    SiteTargetNotActive,
    SiteTargetExpired,
    SiteTargetUnknown,
    UserNotFound,
    UnauthorizedManagerUI,
    Failed
}
