// Stand-in for System.Management (WMI), which Mono does not implement. It answers WQL "SELECT ... FROM class
// [WHERE property=value]" for Win32_UserAccount from the account file (see AccountStore.cs), and for the hardware
// classes from this machine's /sys/class/dmi/id and /proc/cpuinfo where readable; a value that can't be read is
// null, as on a machine that reports none.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsAccounts;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly IDictionary<string, object> properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A property the object lacks gives null in this stub; the real indexer throws a
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value : null;

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public int Count => objects.Count;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only one WHERE equality is parsed, and the SELECT list is ignored, so every property of
        /// the class comes back, unlike WMI, which returns only the selected ones.
        /// </summary>
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*'?(?<value>[^']*?)'?)?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectSearcher(SelectQuery query) : this(query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(queryString);
            // Any other query throws ArgumentException here, where WMI throws ManagementException.
            if (!match.Success) throw new ArgumentException($"Unsupported query: {queryString}");

            var found = Instances(match.Groups["class"].Value);
            if (match.Groups["property"].Success)
            {
                var property = match.Groups["property"].Value;
                found = found.Where(p => p.TryGetValue(property, out var v)
                                         && string.Equals(Convert.ToString(v), match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(found.Select(p => new ManagementObject(p)));
        }

        private static IEnumerable<Dictionary<string, object>> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_useraccount":
                    return AccountStore.Load().Select(a => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Name"] = a.Name,
                        ["FullName"] = a.FullName ?? "",
                        ["SID"] = a.Sid,
                        ["Disabled"] = a.Disabled,
                        ["PasswordRequired"] = a.HasPassword,
                        ["LocalAccount"] = true,
                    }).ToList();
                case "win32_processor":
                    return One("ProcessorID", CpuInfo("Serial"));
                case "win32_computersystemproduct":
                    return One("UUID", Dmi("product_uuid"));
                case "win32_baseboard":
                    return One("SerialNumber", Dmi("board_serial"));
                case "win32_bios":
                    return One("SerialNumber", Dmi("product_serial"));
                default:
                    // An unknown class gives an empty collection here; WMI rejects it with a
                    // ManagementException.
                    return Enumerable.Empty<Dictionary<string, object>>();
            }
        }

        private static IEnumerable<Dictionary<string, object>> One(string property, string value) =>
            new[] { new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { [property] = value } };

        private static string Dmi(string file)
        {
            try { return File.ReadAllText(Path.Combine("/sys/class/dmi/id", file)).Trim(); }
            catch (Exception) { return null; }
        }

        private static string CpuInfo(string field)
        {
            try
            {
                return File.ReadLines("/proc/cpuinfo")
                    .Select(l => l.Split(new[] { ':' }, 2))
                    .Where(p => p.Length == 2 && p[0].Trim() == field)
                    .Select(p => p[1].Trim())
                    .FirstOrDefault();
            }
            catch (Exception) { return null; }
        }

        public void Dispose()
        {
        }
    }
}
