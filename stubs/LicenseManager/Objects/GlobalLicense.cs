// Part of the licence server stand-in (see SGLicenseManager): the licence it answers.
using System;
using System.Collections.Generic;

namespace LanriDor.LicenseManager.Objects
{
    public class GlobalLicense
    {
        public bool IsValid { get; set; }

        public string ErrorMessage { get; set; }

        public Dictionary<string, ServiceLicenseDetails> Services { get; set; } = new Dictionary<string, ServiceLicenseDetails>();

        public string LicenseType { get; set; } = string.Empty;

        public string LicenseSerial { get; set; }

        public DateTime ExpireDt { get; set; }

        public long MaxSessions { get; set; }

        public int ExpireWarnDays { get; set; }

        public bool IsTefPlusAllowed { get; set; }

        public bool IsPublicProjectAllowed { get; set; }
    }
}
