using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace DalvaLor
{
    public class WindowsProxy
    {
        // Add P/Invoke definition for InternetSetOption
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        // Constants for refreshing settings
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        public static void CreateProxySettings(int port)
        {
            String proxy = $"127.0.0.1:{port}";

            if (SetSystemProxy(proxy))
            {
                Console.WriteLine($"Successfully updated system proxy to: {proxy}");
            }
            else
            {
                Console.WriteLine("Failed to update system proxy.");
            }
        }

        public static bool SetSystemProxy(string proxy)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    true))
                {
                    if (key == null)
                    {
                        Console.WriteLine("Registry key for Internet Settings not found.");
                        return false;
                    }
                    // SetValue with an int writes a DWORD. Only ProxyEnable and ProxyServer are
                    // written, so any existing ProxyOverride or AutoConfigURL stays as it was.
                    key.SetValue("ProxyEnable", 1);
                    key.SetValue("ProxyServer", proxy);
                }

                // Refresh WinINet settings so that new proxy is applied immediately.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating proxy settings: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Check if proxy is currently configured in Windows registry
        /// </summary>
        public static bool IsProxyConfigured(int expectedPort = 8080)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    false))
                {
                    if (key == null) return false;

                    // GetValue returns null when a value is absent, which counts as not
                    // configured. A ProxyEnable stored as something other than a DWORD makes the
                    // int cast throw, and the catch then returns false.
                    object proxyEnabled = key.GetValue("ProxyEnable");
                    object proxyServer = key.GetValue("ProxyServer");

                    // Check if proxy is enabled and is ours: 127.0.0.1 on the expected port, as
                    // CreateProxySettings writes it
                    return proxyEnabled != null && (int)proxyEnabled == 1 &&
                           proxyServer != null &&
                           proxyServer.ToString() == $"127.0.0.1:{expectedPort}";
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if a proxy server is actually running on the expected port
        /// </summary>
        public static bool IsProxyAlive(int port = 8080, int timeoutMs = 2000)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // The connect is started asynchronously and the wait is bounded by timeoutMs,
                    // so the probe never blocks for the full TCP connect timeout. With the
                    // defaults, a port that does not answer within 2000 ms counts as dead.
                    var result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);

                    if (success)
                    {
                        // EndConnect rethrows a refused or failed connection, and the catch turns
                        // that into false, so a signalled wait alone is not taken as success.
                        client.EndConnect(result);
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if proxy is configured but dead, and clean it up if so
        /// </summary>
        public static bool CleanupStaleProxy(int port = 8080)
        {
            // The registry check runs first, so the socket probe is only attempted when the entry
            // matches this port. The method returns true only when a removal was attempted and
            // RemoveSystemProxy reported success.
            if (IsProxyConfigured(port) && !IsProxyAlive(port))
            {
                Console.WriteLine($"Stale proxy detected on port {port} - removing to restore internet access");
                return RemoveSystemProxy();
            }
            return false;
        }

        public static bool RemoveSystemProxy()
        {
            try
            {
                Console.WriteLine("Attempting to remove system proxy settings...");
                
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    true))
                {
                    if (key == null)
                    {
                        Console.WriteLine("Cannot open Internet Settings registry key.");
                        return false;
                    }
                    
                    // Log current values before removing
                    var currentProxyEnable = key.GetValue("ProxyEnable");
                    var currentProxyServer = key.GetValue("ProxyServer");
                    Console.WriteLine($"Current proxy settings - Enabled: {currentProxyEnable}, Server: {currentProxyServer}");
                    
                    // Remove all proxy settings
                    key.SetValue("ProxyEnable", 0);
                    // DeleteValue with false does not throw when ProxyServer is already absent.
                    // ProxyEnable above is kept at 0 instead of being deleted.
                    key.DeleteValue("ProxyServer", false);
                    
                    // Verify removal
                    var newProxyEnable = key.GetValue("ProxyEnable");
                    var newProxyServer = key.GetValue("ProxyServer");
                    Console.WriteLine($"After removal - Enabled: {newProxyEnable}, Server: {newProxyServer}");
                }

                Console.WriteLine("Notifying system of proxy setting changes...");

                // Refresh WinINet settings to restore direct internet connection
                bool changed = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                bool refreshed = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                
                Console.WriteLine($"Settings notification results - Changed: {changed}, Refreshed: {refreshed}");

                // Returns true once the registry has been written, even if either
                // InternetSetOption call returned false; those results are only printed.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error removing proxy settings: " + ex.Message);
                return false;
            }
        }
    }
}
