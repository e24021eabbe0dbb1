using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Belveza.Security;
using Belveza.Security.Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.OpenSsl;
using System.Threading.Tasks;
using Xunit;

namespace Belveza.Security.Tests;

/// <summary>
/// A certificate authority with one intermediate in a temp folder, shared by the certificate tests.
/// </summary>
public sealed class TestAuthority : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("ca-").FullName;

    public TestAuthority()
    {
        using var ca = new CACertificateAuthority(Folder, "Test Root");
        ca.Init(intermediateCount: 1);
    }

    public string Password => Utils.DecryptPassword(File.ReadAllText(Path.Combine(Folder, "pwd.txt")));

    /// <summary>
    /// The authority reopened from its folder, as a caller that did not create it gets it.
    /// </summary>
    public CACertificateAuthority Open()
    {
        var ca = new CACertificateAuthority(Folder);
        ca.Init();
        return ca;
    }

    public string MakeServerCertificate(string name)
    {
        using var ca = Open();
        return ca.MakeServerCertificate(name, 1, new[] { name }, new[] { "127.0.0.1" });
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

public class CertificateTests : IClassFixture<TestAuthority>
{
    readonly TestAuthority m_ca;

    public CertificateTests(TestAuthority ca) => m_ca = ca;

    X509Certificate2Collection OpenPfx(string fileName) => X509CertificateLoader.LoadPkcs12CollectionFromFile(fileName, m_ca.Password);

    [Fact]
    public void InitWritesRootAndIntermediateValidForTenYears()
    {
        foreach (var name in new[] { "ca.pfx", "ca.cer", "intermediate-1.pfx", "intermediate-1.cer" })
            Assert.True(File.Exists(Path.Combine(m_ca.Folder, name)), name);
        Assert.True(Utils.IsEncrypted(File.ReadAllText(Path.Combine(m_ca.Folder, "pwd.txt"))));

        var root = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(m_ca.Folder, "ca.cer"));
        var intermediate = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(m_ca.Folder, "intermediate-1.cer"));
        Assert.Equal("CN=Test Root", root.Subject);
        Assert.Equal(root.Subject, intermediate.Issuer);
        foreach (var cert in new[] { root, intermediate })
        {
            Assert.InRange((cert.NotAfter - cert.NotBefore).TotalDays, 3650, 3653);
            Assert.True(cert.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        }

        using var reopened = m_ca.Open();
        Assert.Equal("Test Root", reopened.Name);
    }

    [Fact]
    public void InitWithoutNameThrows()
    {
        var folder = Path.Combine(m_ca.Folder, "unnamed");
        Assert.Throws<ArgumentException>(() => new CACertificateAuthority(folder).Init());
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void ServerCertificateChainsToRootWithoutCAKey()
    {
        var pfx = OpenPfx(m_ca.MakeServerCertificate("server.test"));

        var leaf = Assert.Single(pfx, c => c.HasPrivateKey);
        Assert.Equal("CN=server.test", leaf.Subject);
        Assert.Equal(2, pfx.Count(c => !c.HasPrivateKey));

        var names = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(new[] { "server.test" }, names.EnumerateDnsNames());
        Assert.Equal("127.0.0.1", names.EnumerateIPAddresses().Single().ToString());
        Assert.Equal("1.3.6.1.5.5.7.3.1", leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages[0].Value);
        Assert.False(leaf.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadCertificateFromFile(Path.Combine(m_ca.Folder, "ca.cer")));
        chain.ChainPolicy.ExtraStore.AddRange(pfx);
        Assert.True(chain.Build(leaf), string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation)));
        Assert.Equal(3, chain.ChainElements.Count);
    }

    [Fact]
    public void JoinerAddsDerAndPemCertificatesToTheLeaf()
    {
        using var ca = m_ca.Open();
        var pfxFile = ca.MakeDeviceCertificate("device.test");
        var root = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(m_ca.Folder, "ca.cer"));
        var intermediate = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(m_ca.Folder, "intermediate-1.cer"));
        var pemFile = Path.Combine(m_ca.Folder, "intermediate.pem");
        File.WriteAllText(pemFile, intermediate.ExportCertificatePem());

        CertificateJoiner.JoinCertificates(pfxFile, new[] { Path.Combine(m_ca.Folder, "ca.cer"), pemFile }, m_ca.Password);

        var joined = OpenPfx(pfxFile);
        Assert.Equal("CN=device.test", Assert.Single(joined, c => c.HasPrivateKey).Subject);
        Assert.Equal(new[] { intermediate.Thumbprint, root.Thumbprint }.Order(), joined.Where(c => !c.HasPrivateKey).Select(c => c.Thumbprint).Order());

        var publicOnly = Path.Combine(m_ca.Folder, "public.pfx");
        File.WriteAllBytes(publicOnly, new X509Certificate2Collection(root).Export(X509ContentType.Pkcs12, "pwd"));
        Assert.Throws<InvalidOperationException>(() => CertificateJoiner.JoinCertificates(publicOnly, new[] { pemFile }, "pwd"));
    }

    [Fact]
    public void GetPEMDataExportsKeyCertificateAndChain()
    {
        var pem = PKCSTools.GetPEMData(m_ca.MakeServerCertificate("pem.test"), m_ca.Password);

        Assert.NotNull(new PemReader(new StringReader(pem["key.pem"])).ReadObject());
        Assert.Equal("CN=pem.test", X509Certificate2.CreateFromPem(pem["cert.cer"]).Subject);
        var chain = pem.Keys.Where(k => k.StartsWith("chain")).Select(k => X509Certificate2.CreateFromPem(pem[k]).Subject).ToArray();
        Assert.Contains("CN=Test Root - Intermediate 1", chain);
    }

    /// <summary>
    /// Serves TLS with the certificate on the listener and answers one HTTP request.
    /// </summary>
    static async Task AnswerOneRequest(TcpListener listener, X509Certificate2 certificate)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var ssl = new SslStream(client.GetStream());
        await ssl.AuthenticateAsServerAsync(certificate);
        var reader = new StreamReader(ssl);
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
        await ssl.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"u8.ToArray());
    }

    [Fact]
    public void ExporterFetchesTheHttpsServerCertificate()
    {
        var serverCertificate = Assert.Single(OpenPfx(m_ca.MakeServerCertificate("tls.test")), c => c.HasPrivateKey);
        foreach (var userInfo in new[] { "", "user:pwd@" })
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = AnswerOneRequest(listener, serverCertificate);
            using (var exporter = new CertificateExporter($"https://{userInfo}127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/"))
            {
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
                Assert.Equal(serverCertificate.Thumbprint, exporter.GetCertificate()?.Thumbprint);
                Assert.Null(exporter.ConnectionException);
                Assert.Equal("https_127.0.0.1.cer", exporter.GetExportFileName());
            }
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            server.Wait(TimeSpan.FromSeconds(10));
            listener.Stop();
        }
    }

    [Fact]
    public void ExporterWithoutServerReturnsNullAndKeepsTheError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var exporter = new CertificateExporter($"https://127.0.0.1:{port}/");
        Assert.Null(exporter.GetCertificate());
        Assert.IsType<WebException>(exporter.ConnectionException);
    }

    [Fact]
    public void SignFilesSignsACopyOfTheLibraryWithTheCertificate()
    {
        var library = typeof(AuthenticodeHelper).Assembly.Location;
        var original = File.ReadAllBytes(library);
        var copy = Path.Combine(m_ca.Folder, "signed.dll");
        File.Copy(library, copy);
        using var ca = m_ca.Open();
        var pfxFile = ca.MakeDeviceCertificate("signer.test");

        new AuthenticodeHelper().SignFiles(new[] { copy }, pfxFile, m_ca.Password);

        var signatureFile = Path.Combine(m_ca.Folder, "signature.p7");
        OpenSSLTests.Run("osslsigncode", $"extract-signature -in \"{copy}\" -out \"{signatureFile}\"");
        var signature = new CmsSignedData(File.ReadAllBytes(signatureFile));
        var signer = Assert.Single(signature.GetSignerInfos().GetSigners());
        var signerCertificate = Assert.Single(signature.GetCertificates().EnumerateMatches(signer.SignerID));
        Assert.True(signer.Verify(signerCertificate));
        Assert.Equal(Assert.Single(OpenPfx(pfxFile), c => c.HasPrivateKey).RawData, signerCertificate.GetEncoded());
        Assert.Equal(original, File.ReadAllBytes(library));
    }
}
