// Stand-in for System.DirectoryServices.AccountManagement, which works on Windows only: the members
// that GroupManager calls, read through the stand-in for System.DirectoryServices beside it.
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    /// <summary>
    /// The domain of the LDAP_SERVER that the stand-in binds to.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A directory object that can be a group member.
    /// </summary>
    public class Principal : IDisposable
    {
        public string DistinguishedName { get; private set; }
        public string SamAccountName { get; private set; }

        /// <summary>
        /// A user where objectClass holds user and not computer, else another principal.
        /// </summary>
        internal static Principal FromProperties(PropertyCollection properties)
        {
            List<object> classes = properties["objectClass"];
            Principal principal = (classes.Contains("user") && !classes.Contains("computer")) ? new UserPrincipal() : (classes.Contains("group") ? new GroupPrincipal() : new Principal());
            principal.DistinguishedName = (string)properties["distinguishedName"][0];
            principal.SamAccountName = (string)properties["sAMAccountName"][0];
            return principal;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A user account.
    /// </summary>
    public class UserPrincipal : Principal
    {
    }

    /// <summary>
    /// A group and its members.
    /// </summary>
    public class GroupPrincipal : Principal
    {
        /// <summary>
        /// The group whose cn or sAMAccountName is identityValue, or null when there is none.
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var domain = new DirectoryEntry("LDAP://" + new DirectoryEntry("LDAP://RootDSE").Properties["defaultNamingContext"][0]);
            SearchResult found = new DirectorySearcher(domain, "(&(objectClass=group)(|(cn=" + identityValue + ")(sAMAccountName=" + identityValue + ")))").FindOne();
            return (found == null) ? null : (GroupPrincipal)FromProperties(found.Properties);
        }

        /// <summary>
        /// The group's direct members, read from its member attribute.
        /// </summary>
        public IEnumerable<Principal> GetMembers()
        {
            foreach (object member in new DirectoryEntry("LDAP://" + DistinguishedName).Properties["member"])
                yield return FromProperties(new DirectoryEntry("LDAP://" + member).Properties);
        }
    }
}
