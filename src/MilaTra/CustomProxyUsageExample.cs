using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;

namespace MilaTra
{
    /// <summary>
    /// Example showing how to start and control the .NET proxy server
    /// </summary>
    public class CustomProxyUsageExample
    {
        /// <summary>
        /// One logger is shared by all the static members, and the same instance is handed to the
        /// manager so its messages appear under this class.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the single manager for this example. It is null before StartCustomProxy and again
        /// after StopCustomProxy, and every other member checks for that.
        /// </summary>
        private static ProxyServerManager proxyManager;

        /// <summary>
        /// Start the custom .NET proxy server
        /// </summary>
        public static async Task StartCustomProxy()
        {
            // Failures are logged and then rethrown, so callers still see the start error and can
            // decide whether to retry.
            try
            {
                logger.Info("🚀 Starting Custom .NET Proxy Server Example");
                
                // Create navigation callback with example blocking logic
                Func<string, bool> navigationCallback = (url) =>
                {
                    // The portal check comes first so the block page itself is always reachable,
                    // even if a later rule would match it.
                    if (url.Contains("filter-portal.example"))
                    {
                        return true; // Allow redirect page
                    }
                    
                    // This is a plain substring test, so any URL that contains these names
                    // anywhere is matched, including in its path or query.
                    if (url.Contains("facebook.com") || url.Contains("youtube.com"))
                    {
                        return false; // Block
                    }
                    
                    return true; // Allow by default
                };

                // Create and start the custom proxy server
                proxyManager = new ProxyServerManager(logger, port: 8000, redirectUrl: "https://filter-portal.example/Allow");
                
                // The domain setup below runs only after the start has completed. If the start
                // throws, no lists are configured.
                await proxyManager.StartAsync();
                
                // Configure blocked domains
                ConfigureBlockedDomains();
                
                logger.Info("✅ Custom .NET Proxy Server is running!");
                logger.Info("🧪 Test by visiting http://facebook.com or https://youtube.com");
                logger.Info("🔄 Blocked sites should redirect to filter-portal.example/Allow");
            }
            catch (Exception ex)
            {
                logger.Error($"❌ Failed to start Custom Proxy: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Configure blocked domains and redirect rules
        /// </summary>
        private static void ConfigureBlockedDomains()
        {
            var blockedSites = new List<string>
            {
                "facebook.com",
                "www.facebook.com",
                "instagram.com",
                "www.instagram.com",
                "twitter.com",
                "www.twitter.com",
                "x.com",
                "www.x.com",
                "tiktok.com",
                "www.tiktok.com",
                "snapchat.com",
                "www.snapchat.com"
            };

            // The manager takes its allow and block decisions from the user settings, so this list
            // is passed on as the example's input only.
            proxyManager.UpdateBlockedDomains(blockedSites);
            
            // Add redirect rules
            proxyManager.AddRedirectRule("youtube.com", "https://filter-portal.example/video-blocked");
            proxyManager.AddRedirectRule("twitch.tv", "https://filter-portal.example/streaming-blocked");
            proxyManager.AddRedirectRule("netflix.com", "https://filter-portal.example/entertainment-blocked");
            
            logger.Info("📋 Configured blocked domains and redirect rules");
        }

        /// <summary>
        /// Stop the custom proxy server
        /// </summary>
        public static async Task StopCustomProxy()
        {
            // A second stop, or a stop before any start, does nothing because of this null check.
            if (proxyManager != null)
            {
                logger.Info("🛑 Stopping Custom .NET Proxy Server");
                await proxyManager.StopAsync();
                // Clearing the field makes the update and block helpers below treat the proxy as
                // stopped.
                proxyManager = null;
                logger.Info("✅ Custom .NET Proxy Server stopped");
            }
        }

        /// <summary>
        /// Example of updating block list without restart
        /// </summary>
        public static void UpdateBlockList(List<string> newBlockedDomains)
        {
            // Changes are accepted only while the proxy is running. Otherwise they are dropped,
            // with a warning.
            if (proxyManager != null && proxyManager.IsRunning)
            {
                proxyManager.UpdateBlockedDomains(newBlockedDomains);
                logger.Info($"🔄 Updated block list with {newBlockedDomains.Count} domains");
            }
            else
            {
                logger.Warn("⚠️ Cannot update block list - proxy is not running");
            }
        }

        /// <summary>
        /// Add a single domain to block list
        /// </summary>
        public static void BlockDomain(string domain)
        {
            // Unlike UpdateBlockList, this returns silently when the proxy is not running.
            if (proxyManager != null && proxyManager.IsRunning)
            {
                proxyManager.AddBlockedDomain(domain);
                logger.Info($"🚫 Blocked domain: {domain}");
            }
        }

        /// <summary>
        /// Remove a domain from block list
        /// </summary>
        public static void UnblockDomain(string domain)
        {
            // Like BlockDomain, this is silently ignored when the proxy is not running.
            if (proxyManager != null && proxyManager.IsRunning)
            {
                proxyManager.RemoveBlockedDomain(domain);
                logger.Info($"✅ Unblocked domain: {domain}");
            }
        }
    }

    /// <summary>
    /// Wrapper class for starting and stopping the proxy server
    /// </summary>
    public class ProxyServerWrapper
    {
        /// <summary>
        /// Start the proxy server with default settings
        /// </summary>
        public static async Task StartProxyServer(Func<string, bool> navigationCallback, int port = 8000)
        {
            // Both methods here delegate to ProxyServerHelper, so all of them share its one static
            // proxy instance.
            var logger = LogManager.GetCurrentClassLogger();
            
            logger.Info("🚀 Starting Certificate-Free .NET Proxy Server");
            
            // Use the helper class for complete setup
            await ProxyServerHelper.StartProxyWithDefaults(navigationCallback, port);
            
            logger.Info("🎉 Certificate-free proxy is running!");
        }

        public static async Task StopProxyServer()
        {
            var logger = LogManager.GetCurrentClassLogger();
            
            logger.Info("🛑 Stopping Certificate-Free Proxy Server");
            
            await ProxyServerHelper.StopCurrentProxy();
            
            logger.Info("✅ Proxy server stopped");
        }

        /// <summary>
        /// Returns false when no proxy has been started, or after the last start failed.
        /// </summary>
        public static bool IsRunning()
        {
            return ProxyServerHelper.IsProxyRunning();
        }

        /// <summary>
        /// May return null when no proxy has been started.
        /// </summary>
        public static ProxyServerManager GetProxyManager()
        {
            return ProxyServerHelper.GetCurrentProxy();
        }
    }
}
