// Stand-in for the WinNT:// provider of System.DirectoryServices (see AccountStore.cs): a computer entry whose
// children are the local accounts and groups.
using System;
using System.Collections;
using System.Linq;
using WindowsAccounts;

namespace System.DirectoryServices
{
    /// <summary>
    /// The public constructor turns any path into a Computer entry named by the text between // and
    /// the first comma; the real class reads both the name and the class from the directory.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        /// <param name="path">WinNT://machine,computer</param>
        public DirectoryEntry(string path)
            : this(path.Substring(path.IndexOf("//", StringComparison.Ordinal) + 2).Split(',')[0], "Computer")
        {
        }

        private DirectoryEntry(string name, string schemaClassName)
        {
            Name = name;
            SchemaClassName = schemaClassName;
        }

        public string Name { get; }
        public string SchemaClassName { get; }

        public DirectoryEntries Children => new DirectoryEntries(SchemaClassName != "Computer"
            ? Enumerable.Empty<DirectoryEntry>()
            : AccountStore.Load().Select(a => new DirectoryEntry(a.Name, "User"))
                .Concat(AccountStore.Groups.Keys.Select(g => new DirectoryEntry(g, "Group"))));

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry[] entries;

        internal DirectoryEntries(System.Collections.Generic.IEnumerable<DirectoryEntry> entries)
        {
            this.entries = entries.ToArray();
        }

        public IEnumerator GetEnumerator() => entries.GetEnumerator();
    }
}
