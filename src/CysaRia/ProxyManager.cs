using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Microsoft.Win32;
using NLog;
using System.Runtime.InteropServices;


namespace CysaRia
{
    /// <summary>
    /// Proxy control for another account, addressed by SID under HKEY_USERS, plus a machine-wide
    /// policy lock under HKEY_LOCAL_MACHINE. The HKLM writes need administrator rights.
    /// </summary>
    public static class ProxyManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        // Import WinINet API to refresh settings immediately
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        
        // Constants for refreshing settings
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
                
        /// <summary>
        /// Sets the proxy for a specific user and locks the settings to prevent changes.
        /// </summary>
        /// <param name="proxyAddress">The address of your proxy (e.g., "127.0.0.1:8123").</param>
        /// <param name="username">The username of the account to target (e.g., "CysaRia").</param>
        public static void SetAndLockProxy(string proxyAddress, string username)
        {
            // GetUserSid catches only IdentityNotMappedException. Any other translation error
            // escapes this method.
            string sid = GetUserSid(username);
            if (sid == null)
            {
                logger.Error($"Could not find SID for user '{username}'.");
                return;
            }

            logger.Info($"Setting proxy to '{proxyAddress}' for user '{username}' (SID: {sid})");

            // Path to the user's Internet Settings in the HKEY_USERS hive
            string userProxyPath = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

            // Open the user's hive to set the proxy values
            RegistryKey userSettingsKey = Registry.Users.OpenSubKey(userProxyPath, true);
            if (userSettingsKey == null)
            {
                logger.Error($"Could not open Internet Settings registry key for user {username}. Is the user logged in?");
                return;
            }

            // Set the proxy values directly
            userSettingsKey.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            userSettingsKey.SetValue("ProxyServer", proxyAddress, RegistryValueKind.String);
            // Loopback and plain intranet names skip the proxy.
            userSettingsKey.SetValue("ProxyOverride", "localhost;<local>", RegistryValueKind.String); // Don't proxy local addresses
            userSettingsKey.Close();

            // Now, lock the UI by creating a Policy key in HKEY_LOCAL_MACHINE
            // This is much more secure as the child cannot delete it.
            string policyKeyPath = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
            // CreateSubKey opens the key if it exists. The value sits under HKLM, so it applies to
            // every user on the machine, not just this one.
            RegistryKey policyKey = Registry.LocalMachine.CreateSubKey(policyKeyPath);
            policyKey.SetValue("Proxy", 1, RegistryValueKind.DWord); // Value of 1 means "lock the proxy settings"
            policyKey.Close();

            // Refresh the system settings immediately
            RefreshSystemProxySettings();

            logger.Info("Proxy has been set and the settings UI is now locked.");
            logger.Info("A restart may be required for all applications to see the change.");
        }
                
        /// <summary>
        /// Unsets the proxy for a specific user and unlocks the settings UI.
        /// </summary>
        /// <param name="username">The username of the account to target.</param>
        public static void UnsetAndUnlockProxy(string username)
        {
            // Disabling and unlocking both no-op quietly when their keys are missing. Only the SID
            // lookup failure is logged as an error.
            string sid = GetUserSid(username);
            if (sid == null)
            {
                logger.Error($"Could not find SID for user '{username}'.");
                return;
            }

            logger.Info($"Disabling proxy for user '{username}' and unlocking settings for all users...");

            // Path to the user's Internet Settings in the HKEY_USERS hive
            string userProxyPath = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

            // Open the user's hive to disable the proxy
            RegistryKey userSettingsKey = Registry.Users.OpenSubKey(userProxyPath, true);
            if (userSettingsKey != null)
            {
                // Disable the proxy
                userSettingsKey.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                userSettingsKey.Close();
            }

            // Now, unlock the UI by deleting the Policy key in HKEY_LOCAL_MACHINE
            string policyKeyPath = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
            RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(policyKeyPath, true);
            if (policyKey != null)
            {
                // Removes the lock for all users, since the value is machine-wide.
                policyKey.DeleteValue("Proxy", false);
                policyKey.Close();
            }

            // Refresh the system settings immediately
            RefreshSystemProxySettings();

            logger.Info("Proxy has been disabled and the settings UI is now unlocked.");
        }

        /// <summary>
        /// Refreshes the Windows system proxy settings immediately.
        /// </summary>
        private static void RefreshSystemProxySettings()
        {
            // Call native Windows API to refresh Internet settings immediately
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        
        public static void RestoreProxyAccessForUser(string username)
        {
            string sid = GetUserSid(username);
            if (sid == null)
            {
                logger.Error($"Could not find SID for user '{username}'.");
                return;
            }

            logger.Info($"Restoring proxy access for user '{username}' (SID: {sid})");

            try
            {
                // Remove machine-wide proxy restrictions for this specific user
                RemoveIEProxyRestrictions(sid);
                RemoveWindowsSettingsProxyRestrictions(sid);
                RemoveInternetSettingsPolicies(sid);
                RemoveMachineWideProxyPolicy();

                // Refresh system settings
                RefreshSystemProxySettings();

                logger.Info($"Successfully restored proxy access for user '{username}'");
                logger.Info("User can now modify proxy settings through Windows Settings and Internet Options");
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to restore proxy access for user '{username}': {ex.Message}");
                logger.Error($"Exception: {ex.GetType().Name}: {ex.StackTrace}");
            }
        }

        private static void RemoveIEProxyRestrictions(string sid)
        {
            try
            {
                // Remove "Use proxy server" checkbox restrictions in IE
                string userIEProxyPath = $@"{sid}\Software\Policies\Microsoft\Internet Explorer\Control Panel";

                using (RegistryKey userIEKey = Registry.Users.OpenSubKey(userIEProxyPath, true))
                {
                    if (userIEKey != null)
                    {
                        // Remove the Proxy restriction value
                        userIEKey.DeleteValue("Proxy", false);

                        // Remove other possible restriction values
                        userIEKey.DeleteValue("ConnectionsTab", false);

                        logger.Debug($"Removed IE proxy control panel restrictions for SID {sid}");
                    }
                }

                // Clean up empty policy key
                CleanupEmptyRegistryKey(Registry.Users, $@"{sid}\Software\Policies\Microsoft\Internet Explorer\Control Panel");
            }
            catch (Exception ex)
            {
                logger.Warn($"Could not remove IE proxy restrictions for SID {sid}: {ex.Message}");
            }
        }

        private static void RemoveWindowsSettingsProxyRestrictions(string sid)
        {
            try
            {
                // Remove Windows Settings proxy page disable
                string userNetworkPath = $@"{sid}\Software\Policies\Microsoft\Windows\Network Connections";

                using (RegistryKey userNetworkKey = Registry.Users.OpenSubKey(userNetworkPath, true))
                {
                    if (userNetworkKey != null)
                    {
                        // Remove the proxy page disable restriction
                        userNetworkKey.DeleteValue("NC_ShowProxySettings", false);

                        logger.Debug($"Removed Windows Settings proxy restrictions for SID {sid}");
                    }
                }

                // Clean up empty policy key
                CleanupEmptyRegistryKey(Registry.Users, $@"{sid}\Software\Policies\Microsoft\Windows\Network Connections");
            }
            catch (Exception ex)
            {
                logger.Warn($"Could not remove Windows Settings proxy restrictions for SID {sid}: {ex.Message}");
            }
        }

        private static void RemoveInternetSettingsPolicies(string sid)
        {
            try
            {
                // Remove any machine-wide Internet Settings policies that might prevent proxy changes
                string userInternetPath = $@"{sid}\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";

                using (RegistryKey userInternetKey = Registry.Users.OpenSubKey(userInternetPath, true))
                {
                    if (userInternetKey != null)
                    {
                        // Remove various proxy-related restrictions
                        userInternetKey.DeleteValue("ProxySettingsPerUser", false);
                        userInternetKey.DeleteValue("DisableConnectionSettings", false);

                        logger.Debug($"Removed Internet Settings policies for SID {sid}");
                    }
                }

                // Clean up empty policy key
                CleanupEmptyRegistryKey(Registry.Users, $@"{sid}\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings");
            }
            catch (Exception ex)
            {
                logger.Warn($"Could not remove Internet Settings policies for SID {sid}: {ex.Message}");
            }
        }

        private static void RemoveMachineWideProxyPolicy()
        {
            try
            {
                // Remove the machine-wide proxy lock policy
                string machineIEProxyPath = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";

                using (RegistryKey machineIEKey = Registry.LocalMachine.OpenSubKey(machineIEProxyPath, true))
                {
                    if (machineIEKey != null)
                    {
                        // Remove the Proxy policy that locks settings
                        machineIEKey.DeleteValue("Proxy", false);

                        logger.Debug($"Removed machine-wide proxy control panel policy");
                    }
                }

                // Clean up empty machine policy key
                CleanupEmptyRegistryKey(Registry.LocalMachine, @"Software\Policies\Microsoft\Internet Explorer\Control Panel");
            }
            catch (Exception ex)
            {
                // Rethrown, so the caller reports the restore as failed while the lock remains.
                logger.Warn($"Could not remove machine-wide proxy policy: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Deletes keyPath only when it has no values and no subkeys, so anything else stored there
        /// is never removed. Parent keys are left alone even if they become empty.
        /// </summary>
        private static void CleanupEmptyRegistryKey(RegistryKey rootKey, string keyPath)
        {
            try
            {
                using (RegistryKey key = rootKey.OpenSubKey(keyPath, false))
                {
                    if (key != null)
                    {
                        // Check if key is empty (no values and no subkeys)
                        if (key.ValueCount == 0 && key.SubKeyCount == 0)
                        {
                            // Delete the empty key
                            rootKey.DeleteSubKeyTree(keyPath, false);
                            logger.Debug($"Removed empty registry key: {keyPath}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug($"Could not cleanup registry key {keyPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Comprehensive diagnostic and fix for proxy recognition issues
        /// </summary>
        public static void DiagnoseAndFixProxyUsage(string username, string proxyAddress)
        {
            // The steps below run in order. Verification logs the state from before the changes.
            string sid = GetUserSid(username);
            if (sid == null)
            {
                logger.Error($"Could not find SID for user '{username}'.");
                return;
            }

            logger.Info($"Diagnosing and fixing proxy usage for user '{username}' (SID: {sid})");

            try
            {
                // Step 1: Verify current proxy configuration
                VerifyProxyConfiguration(sid, proxyAddress);

                // Step 2: Force proxy settings at WinINet level
                ForceWinINetProxyConfiguration(sid, proxyAddress);

                // Step 3: Remove any proxy auto-detection that might bypass our proxy
                RemoveProxyBypassInterference(sid);

                // Step 4: Enable proxy use for all connections
                EnableSystemWideProxyUsage(sid, proxyAddress);

                // Step 5: Force immediate network configuration reload
                ForceNetworkConfigurationReload();

                logger.Info($"Completed proxy usage fix for user '{username}'");
                logger.Info($"All web requests should now go through the proxy");
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to fix proxy usage for user '{username}': {ex.Message}");
                logger.Error($"Exception: {ex.GetType().Name}: {ex.StackTrace}");
            }
        }

        private static void VerifyProxyConfiguration(string sid, string expectedProxy)
        {
            try
            {
                string userProxyPath = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                using (RegistryKey userKey = Registry.Users.OpenSubKey(userProxyPath))
                {
                    if (userKey == null)
                    {
                        logger.Error($"Cannot access Internet Settings for user SID {sid}");
                        return;
                    }

                    var proxyEnable = (int)(userKey.GetValue("ProxyEnable") ?? 0);
                    var proxyServer = userKey.GetValue("ProxyServer")?.ToString() ?? "";
                    var proxyOverride = userKey.GetValue("ProxyOverride")?.ToString() ?? "";
                    var autoConfigURL = userKey.GetValue("AutoConfigURL")?.ToString() ?? "";

                    logger.Info($"Current proxy configuration for SID {sid}:");
                    logger.Info($"  ProxyEnable: {proxyEnable}");
                    logger.Info($"  ProxyServer: '{proxyServer}'");
                    logger.Info($"  ProxyOverride: '{proxyOverride}'");
                    logger.Info($"  Expected: '{expectedProxy}'");

                    if (proxyEnable == 0)
                    {
                        logger.Warn("Proxy is disabled - this could be why requests aren't going through proxy");
                    }

                    // This is an exact string comparison. After ForceWinINetProxyConfiguration has
                    // run, ProxyServer holds the per-protocol form, so later runs report a
                    // mismatch against the plain address.
                    if (proxyServer != expectedProxy)
                    {
                        logger.Warn($"Proxy server mismatch - expected '{expectedProxy}', got '{proxyServer}'");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Error verifying proxy configuration: {ex.Message}");
            }
        }

        private static void ForceWinINetProxyConfiguration(string sid, string proxyAddress)
        {
            try
            {
                string userProxyPath = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                using (RegistryKey userKey = Registry.Users.OpenSubKey(userProxyPath, true))
                {
                    if (userKey == null)
                    {
                        throw new InvalidOperationException($"Cannot access Internet Settings for user SID {sid}");
                    }

                    // Enable proxy
                    userKey.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);

                    // Set proxy server without any auto-detection
                    userKey.SetValue("ProxyServer", proxyAddress, RegistryValueKind.String);

                    // Remove auto-configuration URL to prevent bypass
                    userKey.DeleteValue("AutoConfigURL", false);

                    // Disable auto-detection which might bypass proxy
                    userKey.SetValue("AutoDetect", 0, RegistryValueKind.DWord);

                    // Set proxy override to only exclude truly local traffic
                    // This ensures external web traffic goes through proxy
                    userKey.SetValue("ProxyOverride", "localhost;127.*;::1;<local>", RegistryValueKind.String);

                    // Also set the legacy proxy settings that some applications check
                    userKey.SetValue("ProxyServer", $"http={proxyAddress};https={proxyAddress};ftp={proxyAddress};socks={proxyAddress}", RegistryValueKind.String);

                    logger.Info($"Forced WinINet proxy configuration for SID {sid}");
                }
            }
            catch (Exception ex)
            {
                // Rethrown, so the caller reports the fix as failed.
                logger.Error($"Error forcing WinINet proxy configuration: {ex.Message}");
                throw;
            }
        }

        private static void RemoveProxyBypassInterference(string sid)
        {
            try
            {
                string userProxyPath = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                using (RegistryKey userKey = Registry.Users.OpenSubKey(userProxyPath, true))
                {
                    if (userKey != null)
                    {
                        // Remove HTTP/1.1 bypass settings
                        userKey.DeleteValue("ProxyHttp1.1", false);
                        userKey.DeleteValue("ProxyHTTP1.1", false);
                        userKey.DeleteValue("EnableHttp1_1", false);

                        // Remove DNS-based proxy bypass
                        userKey.DeleteValue("EnableAutodial", false);

                        // Set autodial to false to prevent DNS bypass
                        userKey.SetValue("EnableAutodial", 0, RegistryValueKind.DWord);

                        logger.Debug($"Removed proxy bypass interference for SID {sid}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Error removing proxy bypass interference: {ex.Message}");
            }
        }

        private static void EnableSystemWideProxyUsage(string sid, string proxyAddress)
        {
            try
            {
                // Set proxy for all connection types
                string userProxyPath = $@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";

                // CreateSubKey makes Connections if it is absent, so this runs even for a profile
                // that has never saved connection settings.
                using (RegistryKey userKey = Registry.Users.CreateSubKey(userProxyPath))
                {
                    if (userKey != null)
                    {
                        // Create proxy settings for all connection types
                        byte[] connectionSettings = CreateProxyConnectionSettings(proxyAddress);

                        userKey.SetValue("DefaultConnectionSettings", connectionSettings, RegistryValueKind.Binary);
                        // Both values receive the same blob.
                        userKey.SetValue("SavedLegacySettings", connectionSettings, RegistryValueKind.Binary);

                        logger.Debug($"Set connection-level proxy settings for SID {sid}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Error enabling system-wide proxy usage: {ex.Message}");
            }
        }

        private static byte[] CreateProxyConnectionSettings(string proxyAddress)
        {
            try
            {
                // Create a connection settings blob that includes proxy configuration
                var settings = new List<byte>();

                // Add version, change counter and flags (enable proxy)
                settings.AddRange(BitConverter.GetBytes((uint)0x46)); // Version
                settings.AddRange(BitConverter.GetBytes((uint)0x00)); // Change counter
                settings.AddRange(BitConverter.GetBytes((uint)0x03)); // Proxy server and override enabled

                // Add proxy server name length and name
                byte[] proxyBytes = System.Text.Encoding.ASCII.GetBytes(proxyAddress);
                settings.AddRange(BitConverter.GetBytes(proxyBytes.Length));
                settings.AddRange(proxyBytes);

                // Add proxy override length and value
                string proxyOverride = "localhost;127.*;::1;<local>";
                byte[] overrideBytes = System.Text.Encoding.ASCII.GetBytes(proxyOverride);
                settings.AddRange(BitConverter.GetBytes(overrideBytes.Length));
                settings.AddRange(overrideBytes);

                // Pad to minimum size
                while (settings.Count < 60)
                {
                    settings.Add(0);
                }

                return settings.ToArray();
            }
            catch (Exception ex)
            {
                logger.Error($"Error creating proxy connection settings: {ex.Message}");
                // On error a 60-byte all-zero blob is still returned and written by the caller.
                return new byte[60]; // Return minimal settings on error
            }
        }

        private static void ForceNetworkConfigurationReload()
        {
            try
            {
                // Call multiple WinINet functions to ensure settings are picked up
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);

                // Also trigger INTERNET_OPTION_END_BROWSER_SESSION to force full reload
                const int INTERNET_OPTION_END_BROWSER_SESSION = 38;
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);

                // Force registry flush to ensure changes are written
                Registry.Users.Flush();

                // Small delay to allow settings to propagate
                System.Threading.Thread.Sleep(1000);

                // Call refresh again after delay
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);

                logger.Info("Forced network configuration reload");
            }
            catch (Exception ex)
            {
                logger.Error($"Error forcing network configuration reload: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the SID in string form ("S-1-5-...") for use as the HKEY_USERS subkey name.
        /// Returns null only for names that do not map to an account.
        /// </summary>
        private static string GetUserSid(string username)
        {
            try
            {
                // Use NTAccount to translate username to SID - work for any user, no login required
                NTAccount ntAccount = new NTAccount(username);
                SecurityIdentifier sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                return sid.ToString();
            }
            catch (IdentityNotMappedException)
            {
                return null; // User account doesn't exist on system
            }
        }
    }
}
