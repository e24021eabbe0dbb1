using System;
using System.IO;
using Belveza.Security;
using Belveza.Security.LicenseManagement;
using Xunit;

namespace Belveza.Security.Tests;

public class LicenseCertificateTests : IDisposable
{
    readonly string m_folder = Directory.CreateTempSubdirectory("licence-").FullName;

    public void Dispose() => Directory.Delete(m_folder, true);

    static LicenseCertificate MakeCertificate(string hostName)
    {
        var cert = new LicenseCertificate { SerialNumber = "SN-1", ValidUntil = DateTime.UtcNow.AddDays(30), Licensee = new Licensee { Name = "Acme" } };
        cert.Products.Add(new Product { Id = "p1", Name = "Server" });
        cert.Options.AddOption("Server", "Users", "10");
        cert.Editions.Add(new Edition { Name = "Pro" });
        cert.HostNames.Add(new HostName { Name = hostName });
        return cert;
    }

    string Write(string content)
    {
        var fileName = Path.Combine(m_folder, Guid.NewGuid() + ".lic");
        File.WriteAllText(fileName, content);
        return fileName;
    }

    [Fact]
    public void EncryptedCertificateLoadsBackWithPasswordOrItsMD5()
    {
        var cert = MakeCertificate("host-a");
        foreach (var key in new[] { "s3cret", Utils.MD5("s3cret") })
        {
            var loaded = LicenseCertificate.Load(Write(cert.GetEncryptedVersion(key)), "s3cret");
            Assert.Equal("SN-1", loaded.SerialNumber);
            Assert.Equal("Acme", loaded.Licensee.Name);
            Assert.Equal("Server", loaded.Products[0].Name);
            Assert.Equal("10", loaded.Options.GetByProduct("server")[0].Value);
            Assert.Equal("Pro", loaded.Editions[0].Name);
            Assert.Equal("host-a", loaded.HostNames[0].Name);
            Assert.Equal(cert.ValidUntilAsNumber, loaded.ValidUntilAsNumber);
            Assert.Equal(cert.IssueDateAsNumber, loaded.IssueDateAsNumber);
        }
        Assert.Throws<Exception>(() => LicenseCertificate.Load(Write(cert.GetEncryptedVersion("s3cret")), "wrong"));
    }

    [Fact]
    public void ContainerChecksPasswordAndLoadsAsCertificate()
    {
        var fileName = Path.Combine(m_folder, "container.lic");
        LicenseCertificateContainer.MakeContainer(MakeCertificate("host-a"), fileName, "s3cret");

        Assert.True(LicenseCertificateContainer.IsContainerFile(fileName));
        var container = LicenseCertificateContainer.FromFile(fileName);
        Assert.Equal("SN-1", container.PlainVersion.SerialNumber);
        Assert.True(container.CheckPassword("s3cret"));
        Assert.False(container.CheckPassword("wrong"));
        Assert.Equal("Acme", LicenseCertificate.Load(fileName, "s3cret").Licensee.Name);
    }

    [Fact]
    public void VerifyChecksExpiryAndHostName()
    {
        MakeCertificate(Environment.MachineName.ToLowerInvariant()).Verify();

        var otherHost = MakeCertificate("not-this-host");
        Assert.Contains("No host name match", Assert.Throws<Exception>(() => otherHost.Verify()).Message);
        otherHost.Verify(false);

        var expired = MakeCertificate(Environment.MachineName);
        expired.ValidUntil = DateTime.UtcNow.AddDays(-1);
        Assert.Contains("expired", Assert.Throws<Exception>(() => expired.Verify()).Message);
    }

    [Fact]
    public void LoadByMACAddressUsesAnAddressOfThisMachine()
    {
        var macAddress = Array.Find(Utils.GetMACAddress(), m => m.Length > 0);
        var fileName = Write(MakeCertificate("host-a").GetEncryptedVersion(macAddress));

        Assert.Equal("SN-1", LicenseCertificate.LoadByMACAddress(fileName).SerialNumber);
        Assert.Throws<Exception>(() => LicenseCertificate.LoadByMACAddress(Write(MakeCertificate("host-a").GetEncryptedVersion("other"))));
    }

    [Fact]
    public void GetByProductFindsTheProductsOptionsIgnoringCase()
    {
        var options = new LicenseOptionCollection();
        options.AddOption("Server", "Users", "10");
        options.AddOption("Client", "Users", "5");
        options.AddOption("SERVER", "Cores", "4");

        var serverOptions = options.GetByProduct("server");
        Assert.Equal(new[] { "Users", "Cores" }, Array.ConvertAll(serverOptions, o => o.Name));
        Assert.NotEqual(serverOptions[0].Id, serverOptions[1].Id);
        Assert.Empty(options.GetByProduct("other"));
    }

    [Fact]
    public void FolderNameReplacesInvalidCharactersAndFallsBackToIdAndCaption()
    {
        Assert.Equal("a_b_c", new Product { Name = "a/b\0c" }.GetFolderName());
        Assert.Equal("p1", new Product { Id = "p1", Caption = "Caption" }.GetFolderName());
        Assert.Equal("Caption", new Product { Caption = "Caption" }.GetFolderName());
    }
}
