using DynamicGroups.ConfigFile;
using NLog;
using System;
using System.Collections;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace DynamicGroups.AD
{
    /// <summary>
    /// Group manger class that will add or remove users from Active Directory groups
    /// in the path specified by the user in the configuration file.
    /// </summary>
    public class GroupManager : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private bool disposedValue;
        private GroupEntry _group = null;
        private DirectorySearcher searcher = null;
        private DirectoryEntry rootDSE = null;
        private DirectoryEntry groupDSE = null;
        private Hashtable AdList = null;
        private Hashtable LdapList = null;
        private bool hasError = false;
        private int countAdded;
        private int countRemoved;
        private PrincipalContext pc = null;

        public int CountAdded { get => countAdded; private set => countAdded = value; }
        public int CountRemoved { get => countRemoved; private set => countRemoved = value; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupManager"/> class.
        /// </summary>
        /// <param name="group"></param>
        public GroupManager(GroupEntry group)
        {
            // Binds to the domain of the current security context; group membership is read
            // through this context.
            pc = new PrincipalContext(ContextType.Domain);
            _group = group;
            AdList = new Hashtable();
            LdapList = new Hashtable();
            rootDSE = new DirectoryEntry(GetRootDSE());
            groupDSE = new DirectoryEntry(GetGroupPath());
            // A null filter becomes a filter for every user under the scope; a given filter is
            // ANDed with objectClass=user. Because of this the LdapFilter-null check in GetLDAP
            // never sees null.
            _group.LdapFilter = (group.LdapFilter == null) ? "(objectClass=user)" : "(&(objectClass=user)" + _group.LdapFilter + ")";
            GetAD();
            GetLDAP();
        }

        /// <summary>
        /// Compare the Active Directory and LDAP source to
        /// add or remove users from a group.
        /// </summary>
        public void ProcessGroup()
        {
            // Set in the constructor when any lookup fails; skipping the group avoids acting on an
            // empty or partial list, which could remove every member.
            if (!hasError)
            {
                AddRemoveUsers();
                return;
            }

            log.Trace("Skipped group: " + _group.Name + " because of previous errors.");
        }

        /// <summary>
        /// Save the current members of an AD group to a hash table.
        /// </summary>
        private void GetAD()
        {
            try
            {
                AdList.Clear();
                using (var group = GroupPrincipal.FindByIdentity(pc, _group.Name))
                {
                    if (group != null)
                    {
                        foreach (var p in group.GetMembers())
                        {
                            if (p is UserPrincipal)
                            {
                                // Only user principals are recorded; members that are nested
                                // groups or computers never appear here, so RemoveUsers never
                                // removes them.
                                AdList.Add(p.DistinguishedName, p.SamAccountName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to read AD groups:" + _group.Name + ". " + e.Message);
                hasError = true;
            }
        }

        /// <summary>
        /// Save the query results to a hash table.
        /// </summary>
        private void GetLDAP()
        {
            try
            {
                LdapList.Clear();
                if (_group.LdapFilter == null && _group.Scope == null)
                {
                    log.Error("Unable to re-read LDAP for group: " + _group.Name + "!  Missing both Scope and LdapFilter in config file " + Parser.fileName + ". Make sure these values are not left blank.");
                    return;
                }
                searcher = (_group.Scope == null) ? new DirectorySearcher(rootDSE, _group.LdapFilter) : new DirectorySearcher(new DirectoryEntry("LDAP://" + _group.Scope), _group.LdapFilter);
                try
                {
                    // Setting PageSize makes the search return results in pages of 1000, so
                    // results beyond the server's single-response limit are still returned.
                    searcher.PageSize = 1000;
                    using (var foundUser = searcher.FindAll())
                    {
                        foreach (SearchResult user in foundUser)
                        {
                            // Both lists are keyed by distinguished name so AddUsers and
                            // RemoveUsers can compare them by key; Hashtable.Add throws on a
                            // duplicate key, which sends control to the catch and marks the group
                            // as failed.
                            LdapList.Add((string)user.Properties["distinguishedName"][0], (string)user.Properties["SAMAccountName"][0]);
                        }
                    }
                }
                finally
                {
                    // The searcher does not dispose its root; the scope's own entry is released here.
                    if (_group.Scope != null)
                        searcher.SearchRoot.Dispose();
                    if (searcher != null)
                        searcher.Dispose();
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to refresh LDAP configuration: " + _group.LdapFilter + " , " + _group.Scope + ", for this Group: " + _group.Name + ". " + e.Message);
                hasError = true;
            }
        }

        /// <summary>
        /// Uses the AD and LDAP lists to determine who to add or remove.
        /// </summary>
        private void AddRemoveUsers()
        {
            try
            {
                log.Trace("Processing group: " + _group.Name + ", " + _group.LdapFilter + ", " + _group.Scope + ". added and removed users are logged at DEBUG level");

                // Both steps only stage edits to the group's member attribute; nothing is written
                // until CommitChanges. If either step throws, it logs the error and the commit
                // still goes ahead with whatever was staged.
                RemoveUsers();
                AddUsers();

                // Sends every staged add and remove to the directory in one write. A failure here
                // is logged, and CountAdded and CountRemoved go back to zero as nothing was written.
                groupDSE.CommitChanges();

                log.Trace("Processed group: " + _group.Name + " with no errors.");
            }
            catch (Exception e)
            {
                log.Error("Unable to process changes for group: " + _group.Name + ". " + e.Message);
                CountAdded = 0;
                CountRemoved = 0;
            }
        }

        /// <summary>
        /// Removes users that exist in AD groups but no longer exist in the LDAP source.
        /// </summary>
        private void RemoveUsers()
        {
            try
            {
                foreach (string userDN in AdList.Keys)
                {
                    if (!LdapList.ContainsKey(userDN))
                    {
                        // The member attribute holds distinguished names, which is why the lists
                        // use the DN as key and the sAMAccountName only as value.
                        groupDSE.Properties["member"].Remove(userDN);
                        log.Trace("removed: " + userDN + " from AD group: " + _group.Name + ".");
                        CountRemoved = CountRemoved + 1;
                    }
                }
                log.Trace("Removed " + CountRemoved.ToString() +" from group: " + _group.Name + ".");
            }
            catch (Exception e)
            {
                log.Error("Unable to remove users from group: " + _group.Name + ". " + e.Message);
            }
        }

        /// <summary>
        /// Adds users that exist in the LDAP source but are not yet members of the AD group.
        /// </summary>
        private void AddUsers()
        {
            try
            {
                foreach (string userDN in LdapList.Keys)
                {
                    if (!AdList.ContainsKey(userDN))
                    {
                        groupDSE.Properties["member"].Add(userDN);
                        log.Trace("added: " + userDN + " to AD group: " + _group.Name + ".");
                        CountAdded = CountAdded + 1;
                    }
                }
                log.Trace("Added " + CountAdded.ToString() + " to group: " + _group.Name + ".");
            }
            catch (Exception e)
            {
                log.Error("Unable to add users to group: " + _group.Name + ". " + e.Message);
            }
        }

        /// <summary>
        /// Get the LDAP path of the domain's default naming context
        /// </summary>
        /// <returns></returns>
        private string GetRootDSE()
        {
            try
            {
                using (DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE"))
                {
                    return "LDAP://" + root.Properties["defaultNamingContext"][0].ToString();
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to locate default naming context: " + e.Message);
                hasError = true;
            }
            // Returns null on failure; the constructor still builds a DirectoryEntry from it, and
            // hasError stops ProcessGroup from acting on it.
            return null;
        }

        /// <summary>
        /// Get the distinguished name of the group we are processing
        /// </summary>
        /// <returns></returns>
        private string GetGroupPath()
        {
            try
            {
                // Matches on cn only, and FindOne takes the first hit. If no entry matches, entry
                // is null, the next line throws, and the group is marked as failed.
                searcher = new DirectorySearcher(rootDSE, "(cn=" + _group.Name + ")");
                try
                {
                    SearchResult entry = searcher.FindOne();
                    return "LDAP://" + entry.Properties["distinguishedName"][0];
                }
                finally
                {
                    if (searcher != null)
                        searcher.Dispose();
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to locate group: " + _group.Name + ". " + e.Message + ", " + e.InnerException);
                hasError = true;
            }
            return null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Managed lists are cleared only on an explicit Dispose. Directory handles are
                    // released on both paths, and nulling them makes repeat calls harmless.
                    AdList.Clear();
                    AdList = null;
                    LdapList.Clear();
                    LdapList = null;
                }

                pc?.Dispose();
                pc = null;
                searcher?.Dispose();
                searcher = null;
                rootDSE?.Dispose();
                rootDSE = null;
                groupDSE?.Dispose();
                groupDSE = null;

                disposedValue = true;
            }
        }

        ~GroupManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the handles are already released.
            GC.SuppressFinalize(this);
        }
    }
}
