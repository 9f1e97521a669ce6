using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace IxvaTo.Common
{
    /// <summary>
    /// Client certificates for database connections. certAuth.json in the configuration folder
    /// lists them: [{ "Host": "db1", "Certificate": "db1.pfx", "Password": "..." }]. The
    /// certificate path is taken relative to that folder; an entry without Host serves every host.
    /// </summary>
    public static class CertificateAuthManager
    {
        public const string CONFIG_FILE_NAME = "certAuth.json";

        private static readonly object _lock = new();
        private static List<(string Host, X509Certificate2 Certificate)> _certificates = new();

        private class CertificateEntry
        {
            public string Host { get; set; }
            public string Certificate { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Replaces the loaded certificates with those listed in folder/certAuth.json; a folder
        /// without that file leaves none loaded.
        /// </summary>
        public static void LoadAuthCertificates(string folder)
        {
            var loaded = new List<(string, X509Certificate2)>();
            var configPath = Path.Combine(folder, CONFIG_FILE_NAME);
            if (File.Exists(configPath))
            {
                var entries = JsonConvert.DeserializeObject<List<CertificateEntry>>(File.ReadAllText(configPath)) ?? new List<CertificateEntry>();
                foreach (var entry in entries)
                {
                    var certPath = Path.Combine(folder, entry.Certificate);
                    var certificate = Path.GetExtension(certPath).Equals(".pfx", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(certPath).Equals(".p12", StringComparison.OrdinalIgnoreCase)
                        ? X509CertificateLoader.LoadPkcs12FromFile(certPath, entry.Password)
                        : X509CertificateLoader.LoadCertificateFromFile(certPath);
                    loaded.Add((entry.Host, certificate));
                }
            }
            lock (_lock)
            {
                _certificates = loaded;
            }
        }

        public static int GetAuthCertCount()
        {
            lock (_lock)
            {
                return _certificates.Count;
            }
        }

        /// <summary>
        /// Hands the certificate for the connection's host (Host or Server of its connection
        /// string) to setCertificate; nothing is called when no certificate fits.
        /// </summary>
        public static void SetSslConnection(DbConnection connection, Action<X509Certificate2> setCertificate)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            var host = builder.TryGetValue("Host", out var h) ? h?.ToString() : builder.TryGetValue("Server", out var s) ? s?.ToString() : null;
            X509Certificate2 certificate;
            lock (_lock)
            {
                certificate = _certificates.FirstOrDefault(c => host != null && string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase)).Certificate
                              ?? _certificates.FirstOrDefault(c => string.IsNullOrEmpty(c.Host)).Certificate;
            }
            if (certificate != null)
            {
                setCertificate(certificate);
            }
        }
    }
}
