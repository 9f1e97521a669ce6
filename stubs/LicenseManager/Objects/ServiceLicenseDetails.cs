// Part of the licence server stand-in (see SGLicenseManager): one licensed service.
namespace LanriDor.LicenseManager.Objects
{
    public class ServiceLicenseDetails
    {
        public string Name { get; set; }

        public bool IsLicenseExpired { get; set; }

        public bool IsEnabledInLicense { get; set; }

        /// <summary>
        /// A service may be used when the licence enables it and has not expired.
        /// </summary>
        public bool IsAvailable => IsEnabledInLicense && !IsLicenseExpired;
    }
}
