using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxvaTo.Common;
using Npgsql;

namespace LanriDor.Tests.Common;

public class CertificateAuthManagerTests
{
    [Fact]
    public void LoadsTheListedCertificatesAndHandsOnTheOneForTheHost()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=dbclient", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity runs from a day before now to a day after, so the certificate is valid
        // whenever the test runs.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(Path.Combine(folder, "db1.pfx"), certificate.Export(X509ContentType.Pfx, "secret"));
        // The listing names the certificate file relative to the folder, with the host it serves
        // and its password.
        File.WriteAllText(Path.Combine(folder, "certAuth.json"), "[{ \"Host\": \"db1\", \"Certificate\": \"db1.pfx\", \"Password\": \"secret\" }]");

        CertificateAuthManager.LoadAuthCertificates(folder);

        Assert.Equal(1, CertificateAuthManager.GetAuthCertCount());
        X509Certificate2 given = null;
        // The callback gets the certificate only when the connection's Host matches a listed host.
        CertificateAuthManager.SetSslConnection(new NpgsqlConnection("Host=db1;Database=x"), c => given = c);
        Assert.Equal(certificate.Thumbprint, given?.Thumbprint);
        given = null;
        CertificateAuthManager.SetSslConnection(new NpgsqlConnection("Host=db2;Database=x"), c => given = c);
        Assert.Null(given);

        // A folder with no listing leaves no certificates, so loading replaces the earlier set
        // instead of adding to it and clears the shared state for other tests.
        CertificateAuthManager.LoadAuthCertificates(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(0, CertificateAuthManager.GetAuthCertCount());
    }
}
