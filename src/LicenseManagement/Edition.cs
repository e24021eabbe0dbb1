/*
 * Serializable licence edition with a name and a description, which XmlSerializer writes as "name"
 * and "description" elements and property editors show as read-only. EditionCollection is a
 * BindingList, so bound views see adds and removals.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Belveza.Security.LicenseManagement
{
    [Serializable]
    public class Edition
    {
        private string m_name = null;
        private string m_description = null;

        [ReadOnly(true), XmlElement("name")]
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        [ReadOnly(true),XmlElement("description")]
        public string Description
        {
            get
            {
                return m_description;
            }
            set
            {
                m_description = value;
            }
        }

    }

    [Serializable]
    public class EditionCollection : BindingList<Edition>
    {

    }

}
