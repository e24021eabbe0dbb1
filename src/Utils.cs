/*
 * Static helpers shared by the library: wrappers over DESPasswortCrypt, SID lookups and pattern
 * checks, reading and writing of file and directory ACLs, and local Windows account creation
 * through the WinNT directory provider. It also covers network adapter addresses, OS checks and
 * hex digests. GetAceEntries and SetAceEntries both obtain their security object through
 * getFileSystemSecurity. The ACL, SID and account helpers use Windows security APIs, and
 * ChangeOwner is the only member that checks the platform first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Belveza.Security.AccessControl;
using System.DirectoryServices;

namespace Belveza.Security
{
    /// <summary>
    /// Class with static utility functions to be used elsewhere
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Wrapper for DecryptPassword. For compatibility reasons.
        /// </summary>
        /// <param name="encPassword"></param>
        /// <returns></returns>
        public static string DecryptPassword(string encPassword)
        {
            // The four wrappers pass their arguments straight to DESPasswortCrypt and add no
            // checks of their own.
            return DESPasswortCrypt.DecryptPassword(encPassword);
        }

        /// <summary>
        /// Wrapper for DecryptStream. For compatibility reasons.
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        /// <exception cref="CryptographicException"></exception>
        public static byte[] DecryptStream(Stream inputStream, string password)
        {
            return DESPasswortCrypt.DecryptStream(inputStream, password);
        }

        /// <summary>
        /// Wrapper for DESPasswortCrypt.EncryptPassword. For compatibility reasons
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string EncryptPassword(string password)
        {
            return DESPasswortCrypt.EncryptPassword(password);
        }

        /// <summary>
        /// Determines whether a string is probably encrypted
        /// </summary>
        /// <param name="term"></param>
        /// <returns></returns>
        public static bool IsEncrypted(string term)
        {
            return DESPasswortCrypt.IsEncrypted(term);
        }

        /// <summary>
        /// Gets the full SID for a wellknown type
        /// </summary>
        /// <param name="sidType"></param>
        /// <returns></returns>
        public static string GetWellknownSid(WellKnownSidType sidType)
        {
            // With a null domain SID, types that need a domain part make this constructor throw.
            SecurityIdentifier sid = new SecurityIdentifier(sidType, null);
            return sid.Value;
        }

        /// <summary>
        /// Gets the full SID for all wellknown type as a dictionary
        /// </summary>
        /// <returns></returns>
        public static Dictionary<WellKnownSidType, string> GetWellknownSidDic()
        {
            Dictionary<WellKnownSidType, string> dic = new Dictionary<WellKnownSidType, string>();
            foreach (WellKnownSidType t in Enum.GetValues(typeof(WellKnownSidType)))
            {
                // Types that cannot be built without a domain SID throw and are skipped, so the
                // dictionary holds only the types that resolve on their own.
                try
                {
                    SecurityIdentifier sid = new SecurityIdentifier(t, null);
                    dic[t] = sid.Value;
                }
                catch (Exception) { }
            }
            return dic;
        }





        /// <summary>
        /// Determines whether the current thread had write access to the given file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool HasWritePermission(string fileName)
        {
            // Tests the AppDomain's code-access permission grant, not the file's access control
            // list or whether the file exists.
            PermissionSet permSet = new PermissionSet(PermissionState.None);
            FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Write, fileName);
            permSet.AddPermission(writePermission);

            if (permSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether the user has certain rights on a directory
        /// </summary>
        /// <param name="path"></param>
        /// <param name="rights"></param>
        /// <returns></returns>
        public static bool HasRights(string path, FileSystemRights rights)
        {
            // Uses the Windows identity of the current thread or process.
            return HasRights(path, rights, WindowsIdentity.GetCurrent());
        }

        /// <summary>
        /// Determines whether the user has certain rights on a directory
        /// </summary>
        /// <param name="path"></param>
        /// <param name="rights"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static bool HasRights(string path, FileSystemRights rights, WindowsIdentity user)
        {
            DirectoryInfo dInfo = new DirectoryInfo(path);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            var rules = dSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Only rules whose SID equals the user's own SID count; rules granted through group
            // membership are not looked at.
            var userRules = rules.OfType<FileSystemAccessRule>().Where(r => r.IdentityReference.Value == user.User.Value);
            FileSystemRights allowed = 0, denied = 0;
            foreach (var r in userRules)
            {
                if (r.AccessControlType == AccessControlType.Allow)
                    allowed |= r.FileSystemRights;
                else
                    denied |= r.FileSystemRights;
            }
            // Deny wins over allow. With Read and Write allowed and Write denied, asking for Read
            // gives true and asking for Write gives false; asking for no rights always gives true.
            return (allowed & ~denied & rights) == rights;
        }



        /// <summary>
        /// Gets the access control entries of a particular file or folder
        /// </summary>
        /// <param name="fileNameOrDir"></param>
        /// <param name="includeExplicit">Include explicit ACLs</param>
        /// <param name="includeInherited">Include inherited ACLs</param>
        /// <returns>The collection of AceEntry objects</returns>
        public static List<AceEntry> GetAceEntries(string fileNameOrDir, bool includeExplicit = true, bool includeInherited = true)
        {
            // Rules come back keyed by SID string and are merged into one AceEntry per account,
            // OR-ing their rights whether each rule allows or denies.
            AuthorizationRuleCollection rules = getFileSystemSecurity(fileNameOrDir).GetAccessRules(includeExplicit, includeInherited, typeof(SecurityIdentifier));

            List<AceEntry> result = new List<AceEntry>();

            foreach (FileSystemAccessRule rule in rules.OfType<FileSystemAccessRule>())
            {
                String accountName = rule.IdentityReference.Value;

                // Matches on either field because after translation an entry's PrincipalName holds
                // the account name and its SecurityIdentifier holds the SID, while each new rule
                // still carries the SID.
                AceEntry e = result.FirstOrDefault(i => i.PrincipalName == accountName || i.SecurityIdentifier == accountName);
                if (e == null)
                {
                    e = new AceEntry();
                    result.Add(e);
                }
                e.FileSystemRights |= rule.FileSystemRights;
                // Stores the raw SID here for now; the block below moves it into
                // SecurityIdentifier and puts the translated name in its place.
                e.PrincipalName = accountName;

                if (e.IsSecurityIdentifier)
                {
                    String pn = e.PrincipalName;
                    SecurityIdentifier si = new SecurityIdentifier(e.PrincipalName);
                    // Translate throws IdentityNotMappedException when the SID has no account, for
                    // example a deleted user, and that exception leaves GetAceEntries.
                    IdentityReference account = si.Translate(typeof(NTAccount));
                    e.PrincipalName = account.Value;
                    e.SecurityIdentifier = pn;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the access control of a folder or a file
        /// </summary>
        /// <exception cref="FileNotFoundException"></exception>
        private static FileSystemSecurity getFileSystemSecurity(string fileNameOrDir)
        {
            // Directories are tested first; a path that is neither a directory nor a file raises
            // FileNotFoundException.
            if (Directory.Exists(fileNameOrDir))
                return new DirectoryInfo(fileNameOrDir).GetAccessControl();
            if (File.Exists(fileNameOrDir))
                return new FileInfo(fileNameOrDir).GetAccessControl();
            throw new FileNotFoundException("Cannot find file/directory: " + fileNameOrDir);
        }



        /// <summary>
        /// Creates or updates a local account on this machine. Returns the password it generated,
        /// or null when none was generated.
        /// </summary>
        public static string SetUser(string userName, string password = null, string description = null, bool asAdmin = false)
        {
            string result = null;
            DirectoryEntry dirEntry = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
            // Looks the user up by Name among the computer's User children, ignoring case.
            DirectoryEntry userEntry = dirEntry.Children.Cast<DirectoryEntry>().Where(d => d.SchemaClassName == "User").FirstOrDefault(d => String.Compare(d.Properties["Name"].Value.ToString(), userName, true) == 0);
            if (userEntry == null)
            {
                DirectoryEntry newUser = dirEntry.Children.Add(userName, "user");
                // A password is generated only for a newly created account that was given none; an
                // existing account given no password keeps its old one.
                if (String.IsNullOrEmpty(password))
                {
                    password = PasswordGenerator.StrongPassword(12).Generate();
                    result = password;
                }

                userEntry = newUser;
            }

            // add password
            if (!String.IsNullOrEmpty(password)) userEntry.Invoke("SetPassword", new object[] { password });

            // add description
            if (!String.IsNullOrEmpty(description)) userEntry.Invoke("Put", new object[] { "Description", description });

            // Saves the password, the description and, for a new account, the account itself
            // before the group step uses userEntry.Path.
            userEntry.CommitChanges();

            if (asAdmin)
            {
                // The Administrators group is found through its well-known SID, so its localised
                // name works on any system language. A "PREFIX\Group" name is cut to "Group"
                // before the lookup.
                SecurityIdentifier admins_sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                NTAccount admins_ntacct = (NTAccount)admins_sid.Translate(typeof(NTAccount));
                string admins_group_name = admins_ntacct.Value;
                if (admins_group_name.Contains("\\"))
                    admins_group_name = admins_group_name.Split('\\')[1];

                DirectoryEntry groupEntry = dirEntry.Children.Find(admins_group_name, "group");
                if (groupEntry != null)
                {
                    groupEntry.Invoke("Add", new object[] { userEntry.Path.ToString() });
                }
            }

            return result;
        }


        /// <summary>
        /// Adds one Allow rule per entry on top of the existing rules, using the SID when set and
        /// the account name otherwise. A null list changes nothing.
        /// </summary>
        public static void SetAceEntries(string fileNameOrDir, List<AceEntry> entries = null)
        {
            if (entries != null)
            {
                FileSystemSecurity security = getFileSystemSecurity(fileNameOrDir);

                foreach (AceEntry entry in entries)
                {
                    IdentityReference identity = !String.IsNullOrEmpty(entry.SecurityIdentifier) ? new SecurityIdentifier(entry.SecurityIdentifier) : new NTAccount(entry.PrincipalName);
                    security.AddAccessRule(new FileSystemAccessRule(identity, entry.FileSystemRights, AccessControlType.Allow));
                }

                // Writes the object back through the matching DirectoryInfo or FileInfo, since
                // each accepts only its own security type.
                if (security is DirectorySecurity dSecurity)
                    new DirectoryInfo(fileNameOrDir).SetAccessControl(dSecurity);
                else
                    new FileInfo(fileNameOrDir).SetAccessControl((FileSecurity)security);
            }
        }


        /// <summary>
        /// Gets the MAC addresses of this device
        /// </summary>
        /// <returns></returns>
        public static string[] GetMACAddress()
        {
            List<string> macAddresses = new List<string>();

            // Skips loopback adapters and adapters that are not up; each address is formatted as
            // uppercase hex digits without separators.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                string macAddress = nic.GetPhysicalAddress().ToString();
                macAddresses.Add(macAddress);
            }

            return macAddresses.ToArray();
        }

        /// <summary>
        /// Returns true if this is linux
        /// </summary>
        /// <returns></returns>
        public static bool IsLinux()
        {
            // Every platform other than Windows counts as Linux here, macOS included.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if this is windows
        /// </summary>
        /// <returns></returns>
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        /// <summary>
        /// Checks if a string is a well known SID
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsWellKnownSecurityIdentifier(this string str)
        {
            if (!String.IsNullOrEmpty(str))
            {
                // Accepts short SIDs such as "S-1-5-18" or "S-1-5-32-544", with a single-digit
                // revision and authority and one or two further numbers; longer domain SIDs do not
                // match.
                Regex rx = new Regex("^S-\\d-\\d-\\d{1,2}-?\\d{1,3}$");
                if (rx.IsMatch(str))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Checks if a string is a SID
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsSecurityIdentifer(this string str)
        {
            if (!String.IsNullOrEmpty(str))
            {
                // Needs the revision and authority plus 2 to 15 further numeric parts, so
                // "S-1-5-32-544" matches while the one-part "S-1-5-18" does not.
                Regex rx = new Regex("^S-\\d-\\d+-(\\d+-){1,14}\\d+$");
                if (rx.IsMatch(str))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Computes the SHA256 hash of a string as lowercase hex.
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static String SHA256(String pwd)
        {
            System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            // Encoding.Default is the ANSI code page on .NET Framework and UTF-8 on .NET Core, so
            // non-ASCII input can hash differently between runtimes. The result is 64 lowercase
            // hex characters.
            return BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.Default.GetBytes(pwd))).Replace("-", "").ToLower();
        }

        public static String MD5(String pwd)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Uses the same encoding and formatting as SHA256, giving 32 lowercase hex characters.
            return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.Default.GetBytes(pwd))).Replace("-", "").ToLower();
        }


        /// <summary>
        /// Lists permission infos for a file or directory as text
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static String PrintInfo(String fileName)
        {
            FileInfo fInfo = new FileInfo(fileName);
            StringBuilder sbr = new StringBuilder();
            FileSecurity sec = fInfo.GetAccessControl(AccessControlSections.All);

            // The owner line is written only for an existing file. Each rule then gives one
            // "AccessRule: identity, type, rights" line, with identities translated to account
            // names.
            if (fInfo.Exists)
            {
                sbr.AppendLine("Owner: " + sec.GetOwner(typeof(NTAccount)).ToString());
            }

            foreach (var access in sec.GetAccessRules(true, true, typeof(NTAccount)))
            {
                if (access is FileSystemAccessRule)
                {
                    FileSystemAccessRule rule = access as FileSystemAccessRule;
                    sbr.AppendLine("AccessRule: " + rule.IdentityReference.ToString() + ", " + rule.AccessControlType.ToString() + ", " + rule.FileSystemRights.ToString());
                }
            }

            return sbr.ToString();
        }


        /// <summary>
        /// Changes the ownership of an item
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="newOwner"></param>
        public static void ChangeOwner(String fileName, String newOwner)
        {
            FileInfo fInfo = new FileInfo(fileName);
            // A missing file is ignored without error. On platforms other than Windows, an
            // existing file makes this throw NotImplementedException.
            if (fInfo.Exists)
            {
                if (IsWindows())
                {
                    NTAccount account = new NTAccount(newOwner);
                    FileSecurity sec = fInfo.GetAccessControl(AccessControlSections.Access);

                    // Grants the new owner read and execute before changing ownership, and
                    // SetAccessControl saves both edits together.
                    sec.AddAccessRule(new FileSystemAccessRule(newOwner, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                    sec.SetOwner(account);

                    fInfo.SetAccessControl(sec);
                }
                else
                {
                    throw new NotImplementedException("Changing owner for Linux is not handled");
                }
            }
        }
    }
}
