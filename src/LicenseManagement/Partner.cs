/*
 * Represents a license partner; all of its data comes from Company.
 */
using System;

namespace Belveza.Security.LicenseManagement
{
    [Serializable()]
    public class Partner : Company
    {
    }
}
