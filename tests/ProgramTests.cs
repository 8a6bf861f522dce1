using DynamicGroups.ConfigFile;
using NLog;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using Xunit;

namespace DynamicGroups.Tests
{
    /// <summary>
    /// Runs the program against the directory that stubs/dc.sh starts, and reads the groups back.
    /// </summary>
    public class ProgramTests
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Write a config file of the given groups, point the parser at it and run the program.
        /// </summary>
        private static void Run(string groups)
        {
            Parser.fileName = Path.GetTempFileName();
            File.WriteAllText(Parser.fileName, "<Groups>" + groups + "</Groups>");
            Program.Main(new string[0]);
        }

        /// <summary>
        /// The cn of each member of a group under CN=Users, sorted.
        /// </summary>
        private static List<string> Members(string group)
        {
            using (var entry = new DirectoryEntry("LDAP://CN=" + group + ",CN=Users,DC=example,DC=test"))
            {
                return entry.Properties["member"].Cast<string>().Select(dn => dn.Split(',')[0].Substring("CN=".Length)).OrderBy(cn => cn).ToList();
            }
        }

        [Fact]
        public void FilterAddsUsersRemovesOthersAndKeepsNestedGroups()
        {
            Run("<Group Name=\"Sales\" LdapFilter=\"(department=Sales)\" />");
            Assert.Equal(new[] { "Ann", "Carl", "Dora", "Managers" }, Members("Sales"));
        }

        [Fact]
        public void ScopeAloneSyncsTheUsersUnderIt()
        {
            Run("<Group Name=\"Staff\" Scope=\"OU=Staff,DC=example,DC=test\" />");
            Assert.Equal(new[] { "Ann", "Bob", "Carl" }, Members("Staff"));
        }
    }
}
