/*
 * Reads and writes one named value in another local account's per-user Run key, which is reached
 * through that account's hive under HKEY_USERS. Both public methods first turn the account name
 * into its SID with GetUserSid. When no local account has that name, they give up without error:
 * IsRunAtLoginSet returns false and SetRunAtLogin writes nothing.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.DirectoryServices.AccountManagement;

namespace MilaTra
{
    /// <summary>
    /// Run-at-login entries of other local users: the value name = path under their
    /// Software\Microsoft\Windows\CurrentVersion\Run in HKEY_USERS\&lt;SID&gt;. Failures are logged, never thrown.
    /// </summary>
    public static class AppStartupManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsRunAtLoginSet(string user, string name)
        {
            try
            {
                string sid = GetUserSid(user);
                if (sid == null) return false;

                // OpenSubKey gives null when HKEY_USERS has no such SID\Run path, for example when
                // the account's hive is not loaded. The ?. operator turns that null into false,
                // the same as a missing value.
                using (RegistryKey key = Registry.Users.OpenSubKey($@"{sid}\{RunKeyPath}"))
                {
                    return key?.GetValue(name) != null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"IsRunAtLoginSet({user}, {name}) failed: {ex.Message}");
                return false;
            }
        }

        public static void SetRunAtLogin(string user, string name, string path)
        {
            try
            {
                string sid = GetUserSid(user);
                if (sid == null) return;

                // CreateSubKey opens the Run key, or creates it if it is missing. SetValue then
                // overwrites any existing value with the same name.
                using (RegistryKey key = Registry.Users.CreateSubKey($@"{sid}\{RunKeyPath}"))
                {
                    key.SetValue(name, path);
                }
                Logger.Info($"{name} set to run at login for {user} ({sid}): {path}");
            }
            catch (Exception ex)
            {
                Logger.Error($"SetRunAtLogin({user}, {name}) failed: {ex.Message}");
            }
        }

        private static string GetUserSid(string user)
        {
            // A Machine context searches only this computer's accounts, so a domain account name
            // finds no principal and returns null.
            using (var ctx = new PrincipalContext(ContextType.Machine))
            using (var principal = UserPrincipal.FindByIdentity(ctx, user))
            {
                if (principal == null) Logger.Warn($"No local account named '{user}'");
                return principal?.Sid?.Value;
            }
        }
    }
}
