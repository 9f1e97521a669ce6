namespace LanriDor.Web.Internal.AuthProvider
{
    /// <summary>
    /// A page redirect of the custom authentication; customAuthPagesRedirector.json names the
    /// target of each rule under "redirectRules" (names matched case ignored).
    /// </summary>
    public enum RedirectRule
    {
        None,
        LoginManager
    }
}
