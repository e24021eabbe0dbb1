using System;
using System.IO;
using Belveza.Security;
using Belveza.Security.Certificates;
using Belveza.Security.LicenseManagement;

// a password, encrypted and decrypted
var password = PasswordGenerator.StrongPassword(12).Generate();
var encrypted = Utils.EncryptPassword(password);
Console.WriteLine($"password: {password}");
Console.WriteLine($"encrypted: {encrypted}");
Console.WriteLine($"decrypted: {Utils.DecryptPassword(encrypted)}");

// a certificate authority with one intermediate and a server certificate from it
var folder = Path.Combine(Path.GetTempPath(), "belveza-example-" + Guid.NewGuid().ToString("N"));
using (var ca = new CACertificateAuthority(folder, "Example Root"))
{
    ca.Init(intermediateCount: 1);
    var pfxFile = ca.MakeServerCertificate("localhost", 1, new[] { "localhost" }, new[] { "127.0.0.1" });
    Console.WriteLine($"CA '{ca.Name}' in {folder}: {string.Join(", ", Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName))}");
    Console.WriteLine($"server certificate: {pfxFile}");
}

// a licence certificate encrypted with a password and loaded back
var licence = new LicenseCertificate { SerialNumber = "0001", ValidUntil = DateTime.UtcNow.AddYears(1), Licensee = new Licensee { Name = "Example Ltd." } };
licence.Products.Add(new Product { Id = "1", Name = "Example" });
var licenceFile = Path.Combine(folder, "licence.lic");
File.WriteAllText(licenceFile, licence.GetEncryptedVersion("secret"));
var loaded = LicenseCertificate.Load(licenceFile, "secret");
Console.WriteLine($"licence {loaded.SerialNumber} for {loaded.Licensee.Name}, {loaded.Products[0].Name}, valid until {loaded.ValidUntil}");
