/*
 * Tests run Program.Main end to end and then read group membership straight from the directory.
 * Each test writes its own groups to a new temporary file and points the static Parser.fileName at
 * it before Main runs, so each run reads only the groups that test wrote.
 */
using DynamicGroups.ConfigFile;
using NLog;
using NLog.Targets;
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
            // Parser.fileName is static, so it must be set here, before Main calls ReadGroups.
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
                // Keeps the first RDN of each member DN, e.g. "CN=Ann,OU=Staff,DC=example,DC=test"
                // gives "CN=Ann", then "Ann".
                return entry.Properties["member"].Cast<string>().Select(dn => dn.Split(',')[0].Substring("CN=".Length)).OrderBy(cn => cn).ToList();
            }
        }

        [Fact]
        public void FilterAddsUsersRemovesOthersAndKeepsNestedGroups()
        {
            Run("<Group Name=\"Sales\" LdapFilter=\"(department=Sales)\" />");
            // The expected list holds the group Managers as well as the users.
            Assert.Equal(new[] { "Ann", "Carl", "Dora", "Managers" }, Members("Sales"));
        }

        [Fact]
        public void ScopeAloneSyncsTheUsersUnderIt()
        {
            Run("<Group Name=\"Staff\" Scope=\"OU=Staff,DC=example,DC=test\" />");
            Assert.Equal(new[] { "Ann", "Bob", "Carl" }, Members("Staff"));
        }

        [Fact]
        public void ScopeAndFilterSyncTheMatchingUsersUnderTheScope()
        {
            Run("<Group Name=\"Staff Sales\" Scope=\"OU=Staff,DC=example,DC=test\" LdapFilter=\"(department=Sales)\" />");
            Assert.Equal(new[] { "Ann", "Carl" }, Members("Staff Sales"));
        }

        [Fact]
        public void FailingGroupsAreLeftAloneAndTheRestGoOn()
        {
            List<string> before = Members("Staff");
            // The Staff filter lacks its closing parenthesis; the Sales group comes after it and
            // is still expected to sync.
            Run("<Group Name=\"Staff\" LdapFilter=\"(department=Sales\" /><Group Name=\"Nobody\" LdapFilter=\"(department=IT)\" />"
                + "<Group Name=\"Sales\" LdapFilter=\"(department=Sales)\" />");
            Assert.Equal(before, Members("Staff"));
            Assert.Equal(new[] { "Ann", "Carl", "Dora", "Managers" }, Members("Sales"));
        }

        [Fact]
        public void MissingConfigFileIsLoggedAndChangesNothing()
        {
            var memory = new MemoryTarget();
            // Only Error entries are captured, the level that ReadGroups uses when the file cannot
            // be read.
            LogManager.Configuration.AddRuleForOneLevel(LogLevel.Error, memory);
            // Loggers created before this point, such as the static ones, only see the new rule
            // after this call.
            LogManager.ReconfigExistingLoggers();
            List<string> before = Members("Staff");
            // The directory does not exist, so loading fails, ReadGroups returns an empty list and
            // Main processes no group.
            Parser.fileName = Path.Combine(Path.GetTempPath(), "missing", "DynamicGroups.xml");
            Program.Main(new string[0]);
            Assert.Contains(memory.Logs, line => line.Contains("Unable to read config file"));
            Assert.Equal(before, Members("Staff"));
        }
    }
}
