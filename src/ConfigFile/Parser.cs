using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace DynamicGroups.ConfigFile
{
    /// <summary>
    /// Reads the groups from the configuration file:
    /// &lt;Groups&gt;&lt;Group Name="…" Scope="…" LdapFilter="…" /&gt;&lt;/Groups&gt;
    /// </summary>
    public static class Parser
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static string fileName = Path.Combine(AppContext.BaseDirectory, "DynamicGroups.xml");

        /// <summary>
        /// Read the groups of the configuration file; a missing or unreadable file gives none.
        /// </summary>
        /// <returns></returns>
        public static List<GroupEntry> ReadGroups()
        {
            var groups = new List<GroupEntry>();
            try
            {
                foreach (XElement group in XDocument.Load(fileName).Root.Elements("Group"))
                {
                    groups.Add(new GroupEntry { Name = Value(group, "Name"), LdapFilter = Value(group, "LdapFilter"), Scope = Value(group, "Scope") });
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to read config file: " + fileName + ". " + e.Message);
            }
            return groups;
        }

        /// <summary>
        /// The value of an attribute of a group, null where it is left out or blank.
        /// </summary>
        /// <returns></returns>
        private static string Value(XElement group, string name)
        {
            string value = (string)group.Attribute(name);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
