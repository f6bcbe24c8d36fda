// Stand-in for the Nager.PublicSuffix package (public suffix list parsing), which is not served here.
// Instead of the full public suffix list it knows one rule: the suffix is the top-level label, or the last two
// labels where a two-letter country code follows a common second-level label (co.uk, com.au, ac.jp, ...).
using System;
using System.Linq;

namespace Nager.PublicSuffix
{
    public class DomainInfo
    {
        /// <summary>The label just left of the public suffix, e.g. "example" for "www.example.co.uk".</summary>
        public string Domain { get; set; }

        /// <summary>That label with the suffix, e.g. "example.co.uk".</summary>
        public string RegistrableDomain { get; set; }
    }

    public class DomainParser
    {
        private static readonly string[] SecondLevelLabels = { "ac", "co", "com", "edu", "gov", "net", "org" };

        /// <summary>
        /// Returns null for a host that has no label left of its suffix (a bare suffix or an empty name).
        /// </summary>
        public DomainInfo Parse(string domain)
        {
            var labels = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant()
                .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            int suffixLabels = labels.Length >= 2 && labels[labels.Length - 1].Length == 2
                               && SecondLevelLabels.Contains(labels[labels.Length - 2]) ? 2 : 1;
            if (labels.Length <= suffixLabels) return null;

            return new DomainInfo
            {
                Domain = labels[labels.Length - suffixLabels - 1],
                RegistrableDomain = string.Join(".", labels.Skip(labels.Length - suffixLabels - 1))
            };
        }
    }
}
