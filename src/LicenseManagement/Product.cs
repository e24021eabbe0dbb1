/*
 * Represents a product entry with id, caption and name, plus a helper that derives a folder name
 * from them.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;
using Belveza.Security.Interfaces;

namespace Belveza.Security.LicenseManagement
{
    [Serializable()]
    [XmlRoot("product")]
    public class Product : IProduct
    {
        [ReadOnly(true)]
        [XmlElement("id")] public string Id { get => m_id; set => m_id = value; }

        [ReadOnly(true)]
        [XmlElement("caption")] public string Caption { get => m_caption; set => m_caption = value; }

        [ReadOnly(true)]
        [XmlElement("name")] public string Name { get => m_name; set => m_name = value; }

        /// <summary>
        /// Prefers Name, then Id, then Caption, and replaces each character invalid in file names
        /// with '_'; for example, "A/B" becomes "A_B".
        /// </summary>
        public string GetFolderName()
        {
            string result = this.Name;
            if(string.IsNullOrEmpty(result))
                result = this.Id;
            if (string.IsNullOrEmpty(result))
                result = this.Caption;

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(c, '_');
            }
            return result;
        }

        private string m_id = string.Empty;
        private string m_caption = string.Empty;
        private string m_name = string.Empty;

    }
}
