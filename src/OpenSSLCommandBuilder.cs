/*
 * Builds the argument string for an openssl genpkey run that writes a new private key, either
 * 2048-bit RSA or EC on prime256v1, and optionally encrypts it with AES-256 under a password given
 * inline or through a temporary file.
 */
using System;
using System.IO;

namespace Belveza.Security;

public class OpenSSLCommandBuilder
{ 
    private string m_exeFileName = "openssl";
    public string MakeKey(string outFileName, string algorithm = "RSA", string password = null, bool usePwdFile = false)
    {
        string arguments = null;
        // The comparison is exact and case-sensitive, so any other value, including "rsa" or null,
        // produces an EC key.
        if ("RSA" == algorithm)
        {
            arguments = $"genpkey -algorithm RSA -out \"{outFileName}\" -pkeyopt rsa_keygen_bits:2048";

        }
        else
        {
            arguments = $"genpkey -algorithm EC -out \"{outFileName}\" -pkeyopt ec_paramgen_curve:prime256v1";
        }
        // A null or empty password leaves the key unencrypted, and no -pass option is added.
        if (!string.IsNullOrEmpty(password))
        {
            arguments += " -aes256";
            if (usePwdFile)
            {
                // The temp file stays for the caller's openssl run and is deleted when the process exits.
                var passwordFileName = Path.GetTempFileName();
                File.WriteAllText(passwordFileName, password);
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.Delete(passwordFileName);
                arguments += " -pass \"file:" + passwordFileName + "\"";
            }
            else
            {
                // Double quotes in the password are backslash-escaped so they do not end the
                // quoted pass: argument early.
                arguments += " -pass \"pass:" + password.Replace("\"", "\\\"") + "\"";
            }
        }

        return arguments;
    }
}
