using Microsoft.Win32;
using NLog;
using System;

namespace MilaTra
{
    /// <summary>
    /// Values under Software\JalviDex in the user hives under HKEY_USERS.
    /// </summary>
    public static class JalviDexRegistry
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes the value into every local or domain user's hive (the S-1-5-21-… keys, not their _Classes
        /// views). A hive that can't be written is logged and skipped.
        /// </summary>
        public static void SetRegistryValueForAllUsers(string name, string value)
        {
            foreach (string sid in Registry.Users.GetSubKeyNames())
            {
                if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) || sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    using (RegistryKey key = Registry.Users.CreateSubKey($@"{sid}\Software\JalviDex"))
                    {
                        key.SetValue(name, value);
                    }
                    Logger.Info($"Stored '{name}' for user {sid}");
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Could not store '{name}' for user {sid}: {ex.Message}");
                }
            }
        }
    }
}
