using NLog;

namespace DynamicGroups.ConfigFile
{
    /// <summary>
    /// One group of the configuration file: the group's cn, and the LDAP filter and scope (a DN)
    /// that find its members. A value left out or blank is null.
    /// </summary>
    public class GroupEntry
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string LdapFilter { get; set; }
        public string Scope { get; set; }
    }
}
