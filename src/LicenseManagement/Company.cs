using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Belveza.Security.LicenseManagement
{
    /// <summary>
    /// A company named in a license certificate.
    /// </summary>
    [Serializable]
    public class Company
    {
        private string m_name = null;

        [ReadOnly(true), XmlElement("name")]
        public string Name { get => m_name; set => m_name = value; }
    }
}
