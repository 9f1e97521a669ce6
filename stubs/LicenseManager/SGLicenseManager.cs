// Stand-in for the licence server's client. The licence server cannot be had here, so this
// stand-in always refuses: CurrentSettings answers an invalid licence with the reason.
using LanriDor.LicenseManager.Objects;

namespace LanriDor.LicenseManager
{
    public sealed class SGLicenseManager
    {
        public const string RefusalMessage = "No licence server is available: the licence is refused.";

        private static readonly SGLicenseManager _instance = new SGLicenseManager();

        private GlobalLicense _currentSettings = new GlobalLicense
        {
            IsValid = false,
            ErrorMessage = RefusalMessage
        };

        private SGLicenseManager()
        {
        }

        public static SGLicenseManager Instance => _instance;

        /// <summary>
        /// The licence as the licence server last answered it.
        /// </summary>
        public GlobalLicense CurrentSettings => _currentSettings;
    }
}
