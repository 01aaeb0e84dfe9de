// Replaces System.DirectoryServices.AccountManagement (.NET Framework; not in Mono): PrincipalContext,
// UserPrincipal.Current, GroupPrincipal.FindByIdentity and Principal.IsMemberOf, as CheckAdminRights
// calls them. The answers come from this machine's own accounts (/etc/passwd, /etc/group): the built-in
// Administrators group (SID S-1-5-32-544) holds root and the members of the groups sudo, admin and wheel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    /// <summary>The store principals are looked up in; only the local machine is here.</summary>
    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType)
        {
            // Only Machine is accepted here. The .NET Framework class also takes Domain and
            // ApplicationDirectory and binds to a directory server instead of throwing
            // NotSupportedException.
            if (contextType != ContextType.Machine)
                throw new NotSupportedException("Only ContextType.Machine (this machine's accounts) is available.");
        }
    }

    public abstract class Principal
    {
        internal string Name;

        public bool IsMemberOf(GroupPrincipal group)
        {
            if (group == null)
                throw new ArgumentNullException("group");
            return group.HasMember(this);
        }
    }

    public class UserPrincipal : Principal
    {
        internal int Uid;
        internal int PrimaryGid;

        /// <summary>The user this process runs as.</summary>
        public static UserPrincipal Current
        {
            get
            {
                string name = Environment.UserName;
                LocalAccounts.PasswdEntry entry = LocalAccounts.Users().FirstOrDefault(u => u.Name == name);
                if (entry == null)
                    throw new InvalidOperationException("The current user " + name + " is not a local account.");
                return new UserPrincipal { Name = entry.Name, Uid = entry.Uid, PrimaryGid = entry.Gid };
            }
        }
    }

    public class GroupPrincipal : Principal
    {
        private const string AdministratorsSid = "S-1-5-32-544";
        private static readonly string[] AdministratorGroups = { "sudo", "admin", "wheel" };

        private List<LocalAccounts.GroupEntry> m_groups;
        private bool m_includesRoot;

        /// <summary>
        /// The built-in Administrators group by its SID, or a local group by name; null when there is none.
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            List<LocalAccounts.GroupEntry> groups = LocalAccounts.Groups();
            if (identityType == IdentityType.Sid)
            {
                // Any SID other than the Administrators one gives null here. The .NET Framework
                // class resolves other group SIDs too.
                if (identityValue != AdministratorsSid)
                    return null;
                return new GroupPrincipal
                {
                    Name = "Administrators",
                    m_includesRoot = true,
                    m_groups = groups.Where(g => AdministratorGroups.Contains(g.Name)).ToList()
                };
            }
            LocalAccounts.GroupEntry group = groups.FirstOrDefault(g => g.Name == identityValue);
            if (group == null)
                return null;
            return new GroupPrincipal { Name = group.Name, m_groups = new List<LocalAccounts.GroupEntry> { group } };
        }

        internal bool HasMember(Principal principal)
        {
            UserPrincipal user = principal as UserPrincipal;
            // Only user principals can be members here, so a group passed in always gives false.
            // In the .NET Framework class, groups can also be members of groups.
            if (user == null)
                return false;
            if (m_includesRoot && user.Uid == 0)
                return true;
            return m_groups.Any(g => g.Gid == user.PrimaryGid || g.Members.Contains(user.Name));
        }
    }

    /// <summary>Reads the local account files.</summary>
    internal static class LocalAccounts
    {
        internal class PasswdEntry { public string Name; public int Uid; public int Gid; }
        internal class GroupEntry { public string Name; public int Gid; public string[] Members; }

        private const string PasswdFile = "/etc/passwd";
        private const string GroupFile = "/etc/group";

        internal static List<PasswdEntry> Users()
        {
            // name:password:uid:gid:gecos:home:shell
            return Fields(PasswdFile, 4)
                .Select(f => new PasswdEntry { Name = f[0], Uid = int.Parse(f[2]), Gid = int.Parse(f[3]) })
                .ToList();
        }

        internal static List<GroupEntry> Groups()
        {
            // name:password:gid:member,member
            return Fields(GroupFile, 4)
                .Select(f => new GroupEntry
                {
                    Name = f[0],
                    Gid = int.Parse(f[2]),
                    Members = f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                })
                .ToList();
        }

        private static IEnumerable<string[]> Fields(string path, int count)
        {
            return File.ReadAllLines(path)
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(':'))
                .Where(f => f.Length >= count);
        }
    }
}
