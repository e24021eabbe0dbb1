using System;
using System.Diagnostics;
using System.IO;
using Belveza.Security;
using Belveza.Security.Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Xunit;

namespace Belveza.Security.Tests;

public class OpenSSLTests : IDisposable
{
    readonly string m_folder = Directory.CreateTempSubdirectory("openssl-").FullName;

    public void Dispose() => Directory.Delete(m_folder, true);

    /// <summary>
    /// Runs a program and asserts that it succeeds.
    /// </summary>
    internal static void Run(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardError = true });
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>
    /// Runs openssl with MakeKey's arguments and reads the key file back with the password.
    /// </summary>
    AsymmetricKeyParameter MakeAndReadKey(string algorithm, string password, bool usePwdFile, string expectedHeader)
    {
        var fileName = Path.Combine(m_folder, Guid.NewGuid() + ".pem");
        Run("openssl", new OpenSSLCommandBuilder().MakeKey(fileName, algorithm, password, usePwdFile));
        var pem = File.ReadAllText(fileName);
        Assert.StartsWith(expectedHeader, pem);
        var reader = new PemReader(new StringReader(pem), new PasswordStore((password ?? string.Empty).ToCharArray()));
        return (AsymmetricKeyParameter)reader.ReadObject();
    }

    [Fact]
    public void MakeKeyWritesPlainRsaAndEcKeys()
    {
        Assert.IsType<RsaPrivateCrtKeyParameters>(MakeAndReadKey("RSA", null, false, "-----BEGIN PRIVATE KEY-----"));
        Assert.IsType<ECPrivateKeyParameters>(MakeAndReadKey("EC", null, false, "-----BEGIN PRIVATE KEY-----"));
    }

    [Fact]
    public void MakeKeyWithPasswordEncryptsTheKey()
    {
        const string encrypted = "-----BEGIN ENCRYPTED PRIVATE KEY-----";
        Assert.IsType<RsaPrivateCrtKeyParameters>(MakeAndReadKey("RSA", "se\"cret", false, encrypted));
        Assert.IsType<ECPrivateKeyParameters>(MakeAndReadKey("EC", "s3cret", true, encrypted));
    }
}
