/*
 * Mutable static defaults shared across the process: validity in days for client and CA
 * certificates, key size, and the RSA switch.
 */
namespace Belveza.Security;

public class CertificateGlobals
{
    public CertificateGlobals()
    {
    }

    public static int ValidDaysClientCert { get; set; } = 365;
    public static int ValidDaysCACert { get; set; } = 3650;
    public static int KeySize { get; set; } = 256;
    public static bool UseRSA { get; set; } = false;
}
