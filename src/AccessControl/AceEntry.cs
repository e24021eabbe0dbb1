using System;
using System.Text;
using System.Security.Principal;
using System.DirectoryServices;
using System.ComponentModel;
using Belveza.Security.AccessControl;

using System.Security.AccessControl;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Belveza.Security.AccessControl
{
    /// <summary>
    /// Der Eintrag einer Zugriffssteurungsliste inklusive Rechte.
    /// </summary>
    public class AceEntry
    {
        /// <summary>
        /// Liefert oder setzt den Namen des Berechtigten.
        /// </summary>
        public string PrincipalName { get; set; }
        /// <summary>
        /// Liefert oder setzt die Zugriffsrechte für das konfigurierte Objekt, des Berechtigten.
        /// </summary>
        public FileSystemRights FileSystemRights { get; set; }
        /// <summary>
        /// Liefert eine Zeichenkette zurück, die den Namen des Berechtigten und den konfigurierten Zugriff (Rechte) enthält. Nur für Darstellungszwecke gedacht, da das Zugriffsformat nicht eindeutig ist: Gruppen, Berechtigte im Format <i>Domäne\Berechtigter</i> 
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sc = new StringBuilder();
            sc.Append(this.PrincipalName);
            // FileSystemRights is a flags enum, so combined rights read as e.g. "Users (Read,
            // Write)".
            sc.Append(" (" + this.FileSystemRights.ToString() + ")");
            return sc.ToString();
        }

        /// <summary>
        /// Liefert oder setzt den prinzipiellen Identifier des Berechtigten.
        /// </summary>
        public string SecurityIdentifier { get; set; }
        /// <summary>
        /// Derived on each read, so it is kept out of the designer, XML and JSON output.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        [JsonIgnore]
        public bool IsSecurityIdentifier
        {
            get
            {
                // Tests only PrincipalName; the SecurityIdentifier property is not consulted here.
                return Utils.IsSecurityIdentifer(this.PrincipalName) || Utils.IsWellKnownSecurityIdentifier(this.PrincipalName);
            }
        }

        public bool IsWellKnown
        {
            get
            {
                // True if either the stored SID or the name is recognised as well-known.
                if (Utils.IsWellKnownSecurityIdentifier(this.SecurityIdentifier) || Utils.IsWellKnownSecurityIdentifier(this.PrincipalName))
                    return true;
                else return false;
            }
        }
        /// <summary>
        /// Liefert true, wenn der Berechtigte die Gruppe der Administratoren ist.
        /// </summary>
        public bool IsAdmin
        {
            get
            {
                // SecurityIdentifier wins; PrincipalName is read only when SecurityIdentifier is
                // null or empty.
                String secId = !String.IsNullOrEmpty(this.SecurityIdentifier) ? this.SecurityIdentifier : this.PrincipalName;
                if (Utils.IsSecurityIdentifer(secId) || Utils.IsWellKnownSecurityIdentifier(secId))
                {
                    SecurityIdentifier sidAce = new SecurityIdentifier(secId);
                    // The domain argument may be null because the built-in Administrators SID
                    // needs no domain.
                    SecurityIdentifier sidAdmin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                    if (sidAce.Equals(sidAdmin))
                    {
                        return true;
                    }
                }
                // Both values null or empty, or a value not in SID string form, also yields false,
                // without building any SID.
                return false;
            }
        }

        /// <summary>
        /// Liefert true, wenn der Berechtigte das SYSTEM-Konto ist.
        /// </summary>
        public bool IsSystem
        {
            get
            {
                string secId = !string.IsNullOrEmpty(this.SecurityIdentifier) ? this.SecurityIdentifier : this.PrincipalName;
                if (Utils.IsSecurityIdentifer(secId) || Utils.IsWellKnownSecurityIdentifier(secId))
                {
                    // Same rules as IsAdmin: false for a value not in SID string form.
                    SecurityIdentifier sidAce = new SecurityIdentifier(secId);
                    SecurityIdentifier sidSys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    if (sidAce.Equals(sidSys))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
