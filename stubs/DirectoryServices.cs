// Stand-in for System.DirectoryServices, which works on Windows only: the members that GroupManager
// calls, with the LDAP work handed on to System.DirectoryServices.Protocols. The server and the
// account (LDAP_SERVER, LDAP_USER, LDAP_PASSWORD) stand in for Windows' domain and logged-on user.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;

namespace System.DirectoryServices
{
    /// <summary>
    /// An entry at LDAP://&lt;DN&gt;, or the root DSE at LDAP://RootDSE, read through one connection.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private static LdapConnection connection;
        internal readonly string Dn;
        private PropertyCollection properties;
        private readonly List<DirectoryAttributeModification> changes = new List<DirectoryAttributeModification>();

        public DirectoryEntry(string path)
        {
            Dn = (path == "LDAP://RootDSE") ? "" : path?.Substring("LDAP://".Length);
        }

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                    properties = new PropertyCollection(Search(Dn, "(objectClass=*)", SearchScope.Base, 0)[0], changes);
                return properties;
            }
        }

        /// <summary>
        /// Send the staged value adds and deletes in one modify request.
        /// </summary>
        public void CommitChanges()
        {
            if (changes.Count > 0)
                Connection().SendRequest(new ModifyRequest(Dn, changes.ToArray()));
            changes.Clear();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Bind simply, LDAP v3, referrals not chased, to LDAP_SERVER (localhost when unset).
        /// </summary>
        private static LdapConnection Connection()
        {
            if (connection == null)
            {
                connection = new LdapConnection(new LdapDirectoryIdentifier(Environment.GetEnvironmentVariable("LDAP_SERVER") ?? "localhost"),
                    new NetworkCredential(Environment.GetEnvironmentVariable("LDAP_USER"), Environment.GetEnvironmentVariable("LDAP_PASSWORD")), AuthType.Basic);
                connection.SessionOptions.ProtocolVersion = 3;
                connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                connection.Bind();
            }
            return connection;
        }

        /// <summary>
        /// Search under a DN, in pages of pageSize when it is set.
        /// </summary>
        internal static List<SearchResultEntry> Search(string dn, string filter, SearchScope scope, int pageSize)
        {
            var request = new SearchRequest(dn, filter, scope);
            var paging = new PageResultRequestControl(pageSize);
            if (pageSize > 0)
                request.Controls.Add(paging);
            var entries = new List<SearchResultEntry>();
            while (true)
            {
                var response = (SearchResponse)Connection().SendRequest(request);
                entries.AddRange(response.Entries.Cast<SearchResultEntry>());
                var page = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (pageSize <= 0 || page == null || page.Cookie.Length == 0)
                    return entries;
                paging.Cookie = page.Cookie;
            }
        }
    }

    /// <summary>
    /// The attributes of an entry or a search result, by case-insensitive name.
    /// </summary>
    public class PropertyCollection
    {
        private readonly SearchResultEntry entry;
        private readonly List<DirectoryAttributeModification> changes;

        internal PropertyCollection(SearchResultEntry entry, List<DirectoryAttributeModification> changes)
        {
            this.entry = entry;
            this.changes = changes;
        }

        public PropertyValueCollection this[string name]
        {
            get
            {
                DirectoryAttribute attribute = entry.Attributes[name];
                return new PropertyValueCollection(name, (attribute == null) ? new object[0] : attribute.GetValues(typeof(string)), changes);
            }
        }
    }

    /// <summary>
    /// The values of one attribute; Add and Remove stage value changes for CommitChanges.
    /// </summary>
    public class PropertyValueCollection : List<object>
    {
        private readonly string name;
        private readonly List<DirectoryAttributeModification> changes;

        internal PropertyValueCollection(string name, object[] values, List<DirectoryAttributeModification> changes) : base(values)
        {
            this.name = name;
            this.changes = changes;
        }

        public new void Add(object value)
        {
            Stage(DirectoryAttributeOperation.Add, value);
        }

        public new void Remove(object value)
        {
            Stage(DirectoryAttributeOperation.Delete, value);
        }

        /// <summary>
        /// Stage one value change of this attribute.
        /// </summary>
        private void Stage(DirectoryAttributeOperation operation, object value)
        {
            var change = new DirectoryAttributeModification { Name = name, Operation = operation };
            change.Add((string)value);
            changes.Add(change);
        }
    }

    /// <summary>
    /// Searches the subtree under an entry.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry root;
        private readonly string filter;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            root = searchRoot;
            this.filter = filter;
        }

        public DirectoryEntry SearchRoot => root;

        public int PageSize { get; set; }

        /// <summary>
        /// Every entry that the filter matches.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            var results = new SearchResultCollection();
            foreach (SearchResultEntry entry in DirectoryEntry.Search(root.Dn, filter, SearchScope.Subtree, PageSize))
                results.Add(new SearchResult { Properties = new PropertyCollection(entry, null) });
            return results;
        }

        /// <summary>
        /// The first entry that the filter matches, or null.
        /// </summary>
        public SearchResult FindOne()
        {
            return FindAll().FirstOrDefault();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The results of FindAll.
    /// </summary>
    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One entry that a search found.
    /// </summary>
    public class SearchResult
    {
        public PropertyCollection Properties { get; internal set; }
    }
}
