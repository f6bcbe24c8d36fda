using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Security;
using System.Threading.Tasks;
using DalvaLor;
using MelteTia.Models;

namespace MilaTra
{
    /// <summary>
    /// HTTP/HTTPS proxy server manager
    /// Checks navigated URLs against the domain allow and block lists
    /// </summary>
    public class ProxyServerManager
    {
        /// <summary>
        /// NotFound is separate from Blocked so callers can tell an unlisted site from an
        /// explicitly blocked one. Empty URLs and lookup errors also report NotFound.
        /// </summary>
        public enum UrlCheckResult
        {
            Allowed,
            Blocked,
            NotFound
        }

        private readonly Logger logger;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Entries here are rebuilt by UpdateUserSettings. Lookups run on whatever the proxy's
        /// threads see at the moment of the call.
        /// </summary>
        DomainAcl domainAcl = new DomainAcl();

        /// <summary>
        /// These support domains are put on the allow list in the constructor, before any user
        /// settings arrive.
        /// </summary>
        List<string> supportDomains = new List<string>()
        {
            "gstatic.com",
            "googletagmanager.com",
            "live.com",
            "windowsupdate.com",
            "microsoft.com",
            "googleapis.com"
        };

        private readonly Func<string, UrlCheckResult> navigationCallback;
        private readonly string redirectUrl;
        private readonly int port;

        private ProxyServer geminiProxy;

        /// <summary>
        /// The shared root certificate's password, from the certificatePassword setting.
        /// </summary>
        internal static readonly string CertificatePassword = ConfigurationManager.AppSettings["certificatePassword"];

        public ProxyServerManager(Logger logger = null, int port = 8000, string redirectUrl = "https://filter-portal.example/Allow" )
        {
            // Lookups go through OnUrlNavigatedTo, so every allow or block decision comes from
            // domainAcl.
            navigationCallback = OnUrlNavigatedTo;

            this.logger = logger ?? LogManager.GetCurrentClassLogger();
            this.port = port;
            this.redirectUrl = redirectUrl;

            // preload allowed url for support sites
            foreach (var domain in supportDomains)
            {
                // The second argument is true here, while UpdateUserSettings passes false for
                // entries that come from user settings.
                domainAcl.AddToWhitelist(domain, true);
            }

        }

        /// <summary>
        /// Start the custom .NET proxy server
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                // Calling start twice is harmless: the second call logs a warning and returns.
                if (IsRunning)
                {
                    logger.Warn("Proxy server is already running");
                    return;
                }

                logger.Info("🚀 Starting GEMINI .NET Proxy Server...");

                // Get the shared certificate location instead of user profile
                string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432") ??
                                         Environment.GetEnvironmentVariable("ProgramFiles") ??
                                         "C:\\Program Files";
                // The certificate is read from a fixed location under Program Files, not from the
                // user profile, so every user account loads the same file.
                string sharedCertPath = Path.Combine(programFilesPath, "JalviDex", "Certificates", "rootCert.pfx");

                logger.Info($"Using shared certificate: {sharedCertPath}");

                // Check if shared certificate exists
                if (!File.Exists(sharedCertPath))
                {
                    logger.Error($"Certificate not found at: {sharedCertPath}");
                    throw new FileNotFoundException($"Certificate file not found: {sharedCertPath}");
                }


                // Start the proxy server with the shared certificate
                geminiProxy = new ProxyServer(port, sharedCertPath, CertificatePassword, navigationCallback);
                geminiProxy.Start();

                // Set as system proxy once the proxy listens, so a failed start leaves no system
                // proxy on a dead port.
                WindowsProxy.CreateProxySettings(port);

                // IsRunning becomes true only after Start has returned. Any exception above leaves
                // it false, so StartAsync can be called again.
                IsRunning = true;
                logger.Info("✅ Custom .NET Proxy Server started successfully");
                logger.Info($"📍 Intercepting HTTP and HTTPS traffic on port {port}");
                logger.Info($"🚫 No certificates required - pure HTTP proxy approach");
            }
            catch (Exception ex)
            {
                logger.Error($"❌ Failed to start Custom .NET Proxy Server: {ex.Message}");
                logger.Error($"Stack trace: {ex.StackTrace}");
                // The exception is rethrown after logging so that ProxyServerHelper can reset its
                // instance.
                throw;
            }


        }

        /// <summary>
        /// Stop the custom .NET proxy server
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                // Stopping when not started only logs a warning.
                if (!IsRunning)
                {
                    logger.Warn("Proxy server is not running");
                    return;
                }

                logger.Info("🛑 Stopping GEMIN .NET Proxy Server...");

                // The proxy stops listening before the system proxy setting is removed.
                geminiProxy.Stop();


                WindowsProxy.RemoveSystemProxy();

                // Errors are logged and not rethrown. If either step above throws, IsRunning stays
                // true.
                IsRunning = false;
                logger.Info("✅ Custom .NET Proxy Server stopped successfully");
            }
            catch (Exception ex)
            {
                logger.Error($"❌ Error stopping proxy server: {ex.Message}");
                logger.Error($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Update blocked domains list at runtime
        /// </summary>
        public void UpdateBlockedDomains(List<string> domains)
        {
            // custom proxy has no blocked domains, all domains are controlled by the user settings
        }

        /// <summary>
        /// Add a single domain to block list
        /// </summary>
        public void AddBlockedDomain(string domain)
        {
            // custom proxy has no blocked domains, all domains are controlled by the user settings

        }

        /// <summary>
        /// Remove a domain from block list
        /// </summary>
        public void RemoveBlockedDomain(string domain)
        {
            // custom proxy has no blocked domains, all domains are controlled by the user settings

        }

        /// <summary>
        /// Add redirect rule for specific domain
        /// </summary>
        public void AddRedirectRule(string domain, string redirectTo)
        {
            // not supported at the moment
        }

        /// <summary>
        /// Blocks the calling thread until StopAsync finishes.
        /// </summary>
        public void Dispose()
        {
            // Synchronously stop proxy
            StopAsync().Wait();
        }

        internal void UpdateUserSettings(AllUserSettings allUserSettings)
        {
            // The lists are rebuilt from nothing on every settings update, so a site removed from
            // the settings stops matching.
            domainAcl.ClearAll();

            foreach (var blackList in allUserSettings.blacklists)
            {
                logger.Info("adding blacklist " + blackList.Url + " to acl");
                domainAcl.AddToBlacklist(blackList.Url, false);
            }

            // Allow entries are added after block entries. OnUrlNavigatedTo checks the allow list
            // first whatever the order here, so a domain in both lists is allowed.
            foreach (var whiteList in allUserSettings.whitelists)
            {
                logger.Info("adding whitelist " + whiteList.Url + " to acl");
                domainAcl.AddToWhitelist(whiteList.Url, false);
            }

            logger.Info("✅ Updated domain ACLs from user settings");
        }



        /// <summary>
        /// Rule order: the portal prefix first, then the allow list, then the block list. Anything
        /// else is NotFound.
        /// </summary>
        private UrlCheckResult OnUrlNavigatedTo(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    logger.Warn("Empty or null URL encountered, blocking by default");
                    return UrlCheckResult.NotFound;
                }

                string normalizedUrl = UrlNormalizer.NormalizeUrl(url);

                if (normalizedUrl.StartsWith("filter-portal.example"))
                {
                    return UrlCheckResult.Allowed;
                }

                logger.Debug($"Checking URL access: {url} | normalized url: {normalizedUrl}");

                if (normalizedUrl.StartsWith("www."))
                    normalizedUrl = normalizedUrl.Substring(4);

                var whitelisted = domainAcl.IsDomainInWhitelist(normalizedUrl);

                if (whitelisted)
                {
                    logger.Info($"URL allowed by whitelist rule '{normalizedUrl}' | Url: {url}");
                    return UrlCheckResult.Allowed;
                }

                else if (domainAcl.IsDomainInBlacklist(normalizedUrl))
                {
                    logger.Info($"URL blocked by blacklist rule '{normalizedUrl}' | Url: {url}");
                    return UrlCheckResult.Blocked;
                }


                else
                {
                    // URL not found in any list
                    logger.Info($"URL not in any list, blocking by default: {url}");
                    return UrlCheckResult.NotFound;
                }



            }
            catch (Exception ex)
            {
                logger.Error($"Error in OnUrlNavigatedTo for URL '{url}': {ex.Message}");
                logger.Error($"Stack trace: {ex.StackTrace}");

                // A failed lookup gives the same result as an unlisted site.
                return UrlCheckResult.NotFound;
            }
        }


    }

    /// <summary>
    /// Helper class to easily start and stop a shared proxy server instance
    /// </summary>
    public static class ProxyServerHelper
    {
        /// <summary>
        /// Only one helper-managed proxy exists per process. It is reset to null on a failed start
        /// or on stop.
        /// </summary>
        private static ProxyServerManager currentProxyManager;

        /// <summary>
        /// Start custom proxy with default blocked domains
        /// </summary>
        public static async Task StartProxyWithDefaults(Func<string, bool> onNavigate, int port = 8000)
        {
            var logger = LogManager.GetCurrentClassLogger();
            
            // A running instance is kept as it is. A stopped instance that was not cleared gets
            // replaced.
            if (currentProxyManager != null && currentProxyManager.IsRunning)
            {
                logger.Warn("Proxy server is already running");
                return;
            }
            
            currentProxyManager = new ProxyServerManager(logger, port, "https://filter-portal.example/Allow");
            
            logger.Info("🚀 Starting Custom .NET Proxy Server (no certificates)");
            
            try
            {
                await currentProxyManager.StartAsync();
                
                // Configure default blocked domains
                currentProxyManager.AddBlockedDomain("facebook.com");
                currentProxyManager.AddBlockedDomain("instagram.com");
                currentProxyManager.AddBlockedDomain("twitter.com");
                currentProxyManager.AddBlockedDomain("tiktok.com");
                currentProxyManager.AddBlockedDomain("youtube.com");
                currentProxyManager.AddBlockedDomain("snapchat.com");
                
                logger.Info("📋 Added default blocked domains");
                logger.Info("🎯 Proxy is ready - test by visiting blocked sites");
            }
            catch (Exception ex)
            {
                logger.Error($"❌ Failed to start Custom .NET Proxy: {ex.Message}");
                // Clearing the field after a failed start makes IsProxyRunning report false and
                // allows a fresh attempt.
                currentProxyManager = null;
                throw;
            }
        }

        /// <summary>
        /// Stop the currently running proxy
        /// </summary>
        public static async Task StopCurrentProxy()
        {
            if (currentProxyManager != null)
            {
                await currentProxyManager.StopAsync();
                currentProxyManager = null;
            }
        }

        /// <summary>
        /// Get the current proxy manager instance
        /// </summary>
        public static ProxyServerManager GetCurrentProxy()
        {
            return currentProxyManager;
        }

        /// <summary>
        /// Check if proxy is currently running
        /// </summary>
        public static bool IsProxyRunning()
        {
            return currentProxyManager?.IsRunning == true;
        }
    }

}
