using System;
using System.Xml.Serialization;

namespace Belveza.Security
{
    /// <summary>
    /// A host name a license certificate is bound to.
    /// </summary>
    [Serializable()]
    public class HostName
    {
        private string m_name = null;

        [XmlText]
        public string Name { get => m_name; set => m_name = value; }

        /// <summary>
        /// Returns true when the host name names this machine (case-insensitive).
        /// </summary>
        public bool IsMatch()
        {
            return string.Compare(m_name, Environment.MachineName, true) == 0;
        }
    }
}
