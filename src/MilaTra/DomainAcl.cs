using System;
using System.Collections.Generic;
using System.Linq;

namespace MilaTra
{
    /// <summary>
    /// Separate allow and block lists, each stored as a trie of reversed host names so rules that
    /// share a domain suffix share nodes. Matching is character-exact. Hosts taken from Uri are
    /// lowercase, so rules containing uppercase letters never match.
    /// </summary>
    public class DomainAcl
    {
        // We use a private node class for our tree structure.
        private class TrieNode
        {
            // Using a Dictionary as a sparse array for O(1) child lookup.
            public Dictionary<char, TrieNode> Children { get; } = new Dictionary<char, TrieNode>();

            // Marks if a node is the end of a valid entry (e.g., ends a valid TLD).
            public bool IsTerminal { get; set; } = false;
            /// <summary>
            /// When set, the rule also matches hosts that end in ".rule". "example.com" then
            /// matches "a.example.com" but not "badexample.com".
            /// </summary>
            public bool AllowsSubdomains { get; set; } = false;
        }

        // We have two separate tries, one for the whitelist and one for the
        // blacklist.
        private TrieNode _whitelistRoot = new TrieNode();
        private TrieNode _blacklistRoot = new TrieNode();


        public void AddToWhitelist(string domain, bool allowSubdomains) => Add(_whitelistRoot, domain, allowSubdomains);
        public void AddToBlacklist(string domain, bool allowSubdomains) => Add(_blacklistRoot, domain, allowSubdomains);

        public void AddManyToWhitelist(IEnumerable<string> domains, bool allowSubdomains)
        {
            foreach (var domain in domains)
                AddToWhitelist(domain, allowSubdomains);
        }

        public void AddManyToBlacklist(IEnumerable<string> domains, bool allowSubdomains)
        {
            foreach (var domain in domains)
                AddToBlacklist(domain, allowSubdomains);
        }

        public bool RemoveFromWhitelist(string domain) => Remove(_whitelistRoot, domain);
        public bool RemoveFromBlacklist(string domain) => Remove(_blacklistRoot, domain);

        public void ClearAll()
        {
            _whitelistRoot = new TrieNode();
            _blacklistRoot = new TrieNode();
        }

        /// <summary>
        /// A URL needs a whitelist match and no blacklist match. With an empty whitelist, every URL
        /// is refused.
        /// </summary>
        public bool IsUrlAllowed(string url)
        {
            return CheckList(_whitelistRoot, url) && !CheckList(_blacklistRoot, url);
        }

        public bool IsDomainInWhitelist(string domain) => CheckList(_whitelistRoot, domain);
        public bool IsDomainInBlacklist(string domain) => CheckList(_blacklistRoot, domain);

        /// <summary>
        /// Adding an existing entry again overwrites its AllowsSubdomains flag with the latest
        /// value.
        /// </summary>
        private void Add(TrieNode root, string domain, bool allowSubdomains)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return;

            var reversedDomain = domain.ToCharArray();
            Array.Reverse(reversedDomain);

            var currentNode = root;
            foreach (var c in reversedDomain)
            {
                if (!currentNode.Children.TryGetValue(c, out TrieNode nextNode))
                {
                    // If the child doesn't exist, create it.
                    nextNode = new TrieNode();
                    currentNode.Children[c] = nextNode;
                }
                currentNode = nextNode;
            }
            // Mark the final node as the end of a valid domain entry.
            currentNode.IsTerminal = true;
            currentNode.AllowsSubdomains = allowSubdomains;
        }

        private bool Remove(TrieNode root, string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return false;

            var reversedDomain = domain.ToCharArray();
            Array.Reverse(reversedDomain);

            return RemoveRecursive(root, reversedDomain, 0);
        }

        /// <summary>
        /// Returns true only when the node at this depth can be removed from its parent. Shared
        /// prefixes and nodes that end other entries are kept.
        /// </summary>
        private bool RemoveRecursive(TrieNode currentNode, char[] reversedDomain, int depth)
        {
            // Base Case: We've reached the end of the domain string.
            if (depth == reversedDomain.Length)
            {
                // If the node was not a terminal node, the domain didn't exist.
                if (!currentNode.IsTerminal)
                    return false;

                // Unmark it as a terminal node.
                currentNode.IsTerminal = false;

                // Return true if this node is now a dead end (no children),
                // signaling to the parent that it can be pruned.
                return currentNode.Children.Count == 0;
            }

            // Recursive Step.
            char currentChar = reversedDomain[depth];

            if (!currentNode.Children.TryGetValue(currentChar, out TrieNode childNode))
                return false; // Path doesn't exist, domain not in trie.

            // Recurse to the next level.
            if (RemoveRecursive(childNode, reversedDomain, depth + 1))
            {
                // A child returned true, meaning it was a prunable node (a dead end branch).
                // Prune it from the current node's children.
                currentNode.Children.Remove(currentChar);

                // Return true if this node is now also a dead end (and not a valid domain itself).
                return !currentNode.IsTerminal && currentNode.Children.Count == 0;
            }

            return false;
        }

        /// <summary>
        /// The input may be a bare host or a full URL. Only the Uri host is compared, so port, path
        /// and query never affect the result. Unparseable input counts as not listed.
        /// </summary>
        private bool CheckList(TrieNode root, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) 
                return false;
            // Extract host portion, Uri requires a scheme, so we add a dummy one if absent. It does not matter if we use http or https, we just need to parse the host.
            string domain;
            try
            {
                // Just get the host part. We don’t care about port/path here.
                domain = new Uri(url.Contains("://") ? url : "http://" + url).Host;
            }
            catch (UriFormatException)
            {
                return false;
            }

            var reversedChars = domain.ToCharArray();
            Array.Reverse(reversedChars);

            var currentNode = root;
            // Tracks the last consumed character so a rule ending in '.' (reversed from a leading
            // dot) also counts as a label boundary.
            char previous = '\0';
            foreach (var c in reversedChars)
            {
                // Check if the node we are currently on is a valid, terminal node.
                // We also check if subdomains are allowed on this rule, and that
                // the rule ends on a label boundary of the host.
                if (currentNode.IsTerminal && currentNode.AllowsSubdomains && (c == '.' || previous == '.'))
                    return true;

                // Attempt to move to the next node in the trie using the current character of the reversed domain.
                if (!currentNode.Children.TryGetValue(c, out TrieNode childNode))
                    return false; // Child not found.

                currentNode = childNode;
                previous = c;

            }

            // All the characters of the domain matched by Trie path.
            return currentNode.IsTerminal;
        }
    }
}
