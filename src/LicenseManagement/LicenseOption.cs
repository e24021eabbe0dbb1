/*
 * Holds one named string value of a license, tied to a product by name and serialized with
 * lowercase element names. The ReadOnly attributes affect only property-grid editing; the setters
 * stay public for XmlSerializer.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Belveza.Security.Interfaces;

namespace Belveza.Security.LicenseManagement
{
    [Serializable()]
    public class LicenseOption : ILicenseOption
    {
        [ReadOnly(true)]
        [XmlElement("id")] public string Id { get => m_id; set => m_id = value; }

        [ReadOnly(true)]
        [XmlElement("name")] 
        public string Name { get => m_name; set => m_name = value; }

        [ReadOnly(true)]
        [XmlElement("productname")] public string ProductName { get => m_productName; set => m_productName = value; }

        [ReadOnly(true)]
        [XmlElement("value")] public string Value { get => m_value; set => m_value = value; }

        private string m_id = string.Empty;
        private string m_name = string.Empty;
        private string m_value = string.Empty;
        private string m_productName = string.Empty;
    }
}
