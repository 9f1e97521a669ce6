namespace LanriDor.Web.Internal.AuthProvider
{
    /// <summary>
    /// One identity provider of loginAuthSettings.json ("identityProviders"), for sign-in
    /// through OAuth 2.0.
    /// </summary>
    public class IDPSettings
    {
        public string Name { get; set; }
        public string LoginIcon { get; set; }
        public string LoginUrl { get; set; }
        public string AuthTokenURL { get; set; }
        public string AuthTokenURLRequestBody { get; set; }
        public string GetUserInfoURL { get; set; }
    }
}
