using DynamicGroups.AD;
using DynamicGroups.ConfigFile;
using NLog;

namespace DynamicGroups
{
    /// <summary>
    /// Syncs each group of the configuration file with its LDAP query.
    /// </summary>
    public class Program
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process every group of the configuration file and log what was added and removed.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            foreach (GroupEntry group in Parser.ReadGroups())
            {
                using (var manager = new GroupManager(group))
                {
                    manager.ProcessGroup();
                    log.Info("Group: " + group.Name + ", added: " + manager.CountAdded + ", removed: " + manager.CountRemoved + ".");
                }
            }
        }
    }
}
