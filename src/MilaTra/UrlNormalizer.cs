using System;
using System.Linq;

namespace MilaTra
{
    public static class UrlNormalizer
    {
        public static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                // Null, empty or whitespace input is returned unchanged rather than normalised.
                return url;
            }

            try
            {
                var uri = new Uri(url.Contains("://") ? url : "http://" + url);
                // Authority is the host, with the port when it is not the scheme's default.
                var host = uri.Authority;
                var pathAndQuery = uri.PathAndQuery;
                if (uri.PathAndQuery == "/")
                {
                    // If the path and query are just "/", we can consider it as a root URL and return just the host.
                    return host;
                }

                // Combine host with path and query for the final normalized URL.
                return host + pathAndQuery;
            }
            catch (UriFormatException) // If the URI is malformed
            {
                // If parsing fails, return the original URL unchanged.
                return url;
            }
        }
    }
}
