using System;

namespace Belveza.Security.LicenseManagement
{
    /// <summary>
    /// The company a license certificate is issued to.
    /// </summary>
    [Serializable()]
    public class Licensee : Company
    {
    }
}
