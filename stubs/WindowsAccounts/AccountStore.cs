// Stand-in for the Windows local account database (SAM), which Mono cannot reach. The accounts live in one JSON
// file: WINDOWS_ACCOUNTS_FILE names it, else <CommonApplicationData>/WindowsAccounts/accounts.json. Until the file
// exists it holds the account this process runs as, in the Administrators group. The classes in this library serve
// the Windows APIs the project calls (AccountManagement, the WinNT directory provider and WMI) from that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace WindowsAccounts
{
    internal class LocalAccount
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Sid { get; set; }
        public bool Disabled { get; set; }
        public bool HasPassword { get; set; }
        public List<string> Groups { get; set; } = new List<string>();
    }

    internal static class AccountStore
    {
        /// <summary>The built-in groups with their well-known SIDs.</summary>
        public static readonly Dictionary<string, string> Groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Administrators"] = "S-1-5-32-544",
            ["Users"] = "S-1-5-32-545",
        };

        private static string FilePath =>
            Environment.GetEnvironmentVariable("WINDOWS_ACCOUNTS_FILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WindowsAccounts", "accounts.json");

        /// <summary>S-1-5-21- and three numbers taken from this machine's name, as Windows makes one per install.</summary>
        private static string MachineSid
        {
            get
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                    return $"S-1-5-21-{BitConverter.ToUInt32(hash, 0)}-{BitConverter.ToUInt32(hash, 4)}-{BitConverter.ToUInt32(hash, 8)}";
                }
            }
        }

        public static List<LocalAccount> Load()
        {
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<List<LocalAccount>>(File.ReadAllText(FilePath)) ?? new List<LocalAccount>();

            return new List<LocalAccount>
            {
                new LocalAccount { Name = Environment.UserName, Sid = MachineSid + "-1000", HasPassword = true, Groups = { "Administrators" } }
            };
        }

        public static void Save(List<LocalAccount> accounts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(accounts, Formatting.Indented));
        }

        /// <summary>By account name (any case) or by SID.</summary>
        public static LocalAccount Find(List<LocalAccount> accounts, string identity) =>
            accounts.FirstOrDefault(a => string.Equals(a.Name, identity, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(a.Sid, identity, StringComparison.OrdinalIgnoreCase));

        /// <summary>The next relative id after the highest in use, from 1000 on.</summary>
        public static string NextSid(List<LocalAccount> accounts)
        {
            int rid = accounts.Select(a => int.Parse(a.Sid.Substring(a.Sid.LastIndexOf('-') + 1))).DefaultIfEmpty(999).Max() + 1;
            return $"{MachineSid}-{rid}";
        }
    }
}
