using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MilaTra
{
    /// <summary>
    /// Plain data for one local account.
    /// </summary>
    public sealed class LocalUserAccountInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Sid { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsPasswordRequired { get; set; }
        public bool IsCurrentUser { get; set; }

        /// <summary>
        /// Falls back to the logon name when FullName is null, empty or whitespace.
        /// </summary>
        public string DisplayName =>
            string.IsNullOrWhiteSpace(FullName) ? Name : FullName;
    }

    public static class LocalAccountInspector
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // Windows built-in system accounts we never want to show as "real" user
        // accounts in the UI. WMI's Win32_UserAccount includes them because they
        // *are* local accounts on the box, but they're not something a normal
        // user would expect to see in a family-safety dashboard.
        private static readonly HashSet<string> SystemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DefaultAccount",         // OOBE placeholder, hidden on finished systems
            "WDAGUtilityAccount",     // Defender Application Guard sandbox principal
            "Guest",                  // built-in guest, usually disabled
        };

        // ------------------------------------------------------------------
        // Real users: every non-system class='user' account WMI reports,
        // enriched with IsAdmin (from the Administrators group) + HasPassword.
        // ------------------------------------------------------------------
        public static List<LocalUserAccountInfo> EnumerateRealUsers()
        {
            var result = new List<LocalUserAccountInfo>();
            // Null when no identity or user SID is available. IsCurrentUser is then false for
            // every account.
            string currentSid;
            using (var identity = WindowsIdentity.GetCurrent()) currentSid = identity?.User?.Value;
            // Read before the WMI query. If it fails, the set is empty and every account reports
            // IsAdmin false.
            var admins = ListLocalAdministratorSids();

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                        "SELECT Name, FullName, SID, Disabled, PasswordRequired " +
                        "FROM Win32_UserAccount WHERE LocalAccount=TRUE"))
                {
                    // Each ManagementObject is disposed at the end of its own iteration.
                    foreach (ManagementObject mo in searcher.Get())
                    using (mo)
                    {
                        var name   = mo["Name"]     as string;
                        var full   = mo["FullName"] as string;
                        var sid    = mo["SID"]      as string;
                        var admin  = admins.Contains(sid);
                        var disabled    = SafeBool(mo["Disabled"],        false);
                        // A missing Disabled counts as enabled and a failed PasswordRequired
                        // conversion counts as required. See SafeBool for what a null gives.
                        var passReq     = SafeBool(mo["PasswordRequired"], true);
                        if (string.IsNullOrWhiteSpace(name))          continue;
                        if (string.IsNullOrEmpty(sid))                continue;
                        if (disabled)                                 continue;       // parents only care
                        if (SystemNames.Contains(name))               continue;
                        // Only accounts in the machine or domain SID space pass. Well-known SIDs
                        // outside S-1-5-21- are dropped.
                        if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;
                        // Skip the legacy built-in RIDs under normal users (500/501/502)
                        int rid;
                        var ridPos = sid.LastIndexOf('-');
                        // The RID is the last dash-separated part. For example, ...-1001 is kept
                        // and ...-500 is skipped. This also drops built-in accounts that were
                        // renamed and so slip past SystemNames. A RID that won't parse is kept.
                        if (ridPos > 0 && int.TryParse(sid.Substring(ridPos + 1), out rid) && rid < 1000) continue;
                        result.Add(new LocalUserAccountInfo
                        {
                            Name = name,
                            FullName = full,
                            Sid = sid,
                            IsAdmin = admin,
                            IsPasswordRequired = passReq,
                            IsCurrentUser = string.Equals(currentSid, sid, StringComparison.OrdinalIgnoreCase),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the accounts collected so far are returned, possibly none, rather
                // than throwing.
                Logger.Error($"EnumerateRealUsers WMI failure: {ex.Message}");
            }
            return result;
        }

        // ------------------------------------------------------------------
        // SIDs of every member of the local Administrators group.
        // ------------------------------------------------------------------
        private static HashSet<string> ListLocalAdministratorSids()
        {
            var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A Machine context reads the local account database, not a domain. The group is
                // found by its well-known SID, as its name is translated in other Windows languages.
                using (var ctx = new PrincipalContext(ContextType.Machine))
                using (var administrators = GroupPrincipal.FindByIdentity(ctx, "S-1-5-32-544"))
                {
                    // A missing Administrators group gives an empty set, so nobody is flagged as
                    // admin.
                    if (administrators == null) return sids;
                    foreach (Principal member in administrators.Members)
                    using (member)
                    {
                        // Each member gets its own try so one member whose SID can't be read
                        // doesn't lose the rest.
                        try
                        {
                            var sid = member?.Sid?.Value;
                            if (!string.IsNullOrEmpty(sid)) sids.Add(sid);
                        }
                        catch { /* unresolvable member, skip it */ }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"ListLocalAdministratorSids: {ex.Message}");
            }
            return sids;
        }

        // Win32_UserAccount's PasswordRequired flag doesn't tell whether a
        // password is actually set, so we expose an explicit probe the UI can
        // use to warn a parent when the current Windows user has no password.
        // This probes via LogonUser — no files opened, no passwords changed.
        public static bool CurrentUserRequiresPassword()
        {
            // This probes the account the process runs as, which is not necessarily the signed-in
            // user.
            var name   = Environment.UserName;
            var domain = Environment.UserDomainName;
            IntPtr hToken = IntPtr.Zero;
            try
            {
                // Try a network logon with an empty password first (no
                // interactive session is created), and fall back to an
                // interactive logon only if the network logon type is not
                // granted to this account.
                bool ok = LogonUser(name, domain, "",
                    LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out hToken);
                // Read immediately after the call, before any other call can overwrite the last
                // error. This needs SetLastError = true on the import.
                int err = Marshal.GetLastWin32Error();

                if (!ok && err == ERROR_LOGON_TYPE_NOT_GRANTED)
                {
                    ok = LogonUser(name, domain, "",
                        LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out hToken);
                    err = Marshal.GetLastWin32Error();
                }

                // True from this method means a password is set. False is returned only when an
                // empty password was accepted, or matched but was refused by the default policy that
                // keeps blank passwords to console logon (1327).
                if (ok || err == ERROR_ACCOUNT_RESTRICTION) {
                    Logger.Info($"Password probe: '{domain}\\{name}' accepted empty password — NO password set");
                    return false;
                }

                // Only declare "password IS set" on explicit logon-policy
                // failures. Other failures are ambiguous; assuming a password
                // is set is the safer default than warning a parent falsely.
                switch (err) {
                    case ERROR_LOGON_FAILURE:           // (1326) wrong pwd or account disabled
                    case ERROR_INVALID_LOGON_HOURS:     // (1328) outside logon hours
                    case ERROR_INVALID_WORKSTATION:     // (1329) workstation restriction
                    case ERROR_PASSWORD_EXPIRED:        // (1330) pwd expired
                    case ERROR_ACCOUNT_DISABLED:        // (1331) disabled
                        Logger.Info($"Password probe: '{domain}\\{name}' rejected empty password (err {err}) — password IS set");
                        return true;
                }
                // Inconclusive error (type not granted, system error, or anything else) -> assume password is set, which is the safe default
                Logger.Warn($"Password probe: inconclusive (Win32 err {err}) — assuming password is set to avoid false warning");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn($"CurrentUserRequiresPassword probe failed: {ex.Message} — assuming password is set");
                return true;
            }
            finally
            {
                // Runs on every path, including the success branch, so a token from either logon
                // attempt is closed.
                if (hToken != IntPtr.Zero) CloseHandle(hToken);
            }
        }

        // ------------------------------------------------------------------
        // LogonUser probe constants and imports
        // ------------------------------------------------------------------
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private const int ERROR_LOGON_FAILURE      = 1326;
        private const int ERROR_ACCOUNT_RESTRICTION = 1327;
        private const int ERROR_INVALID_LOGON_HOURS = 1328;
        private const int ERROR_INVALID_WORKSTATION = 1329;
        private const int ERROR_PASSWORD_EXPIRED    = 1330;
        private const int ERROR_ACCOUNT_DISABLED    = 1331;

        // 1385 (ERROR_LOGON_TYPE_NOT_GRANTED): the account has not been
        // granted the requested logon type. We fall back to
        // interactive logon and try again.
        private const int ERROR_LOGON_TYPE_NOT_GRANTED = 1385;

        /// <summary>
        /// CharSet.Unicode binds the wide-character LogonUser. SetLastError makes
        /// Marshal.GetLastWin32Error meaningful.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        // ------------------------------------------------------------------
        // Create a brand-new standard user child account
        //
        // Returns false + sets `error` if the operation fails (name already 
        // exists, invalid name etc). We don't throw in UI-callable paths, because the dialog just needs a 
        // human-readable reason.
        // ------------------------------------------------------------------
        public static bool CreateChildAccount(string name, string password, out string error)
        {
            error = null;

            // Null and whitespace-only names stop here, so Trim below never sees null.
            if (string.IsNullOrWhiteSpace(name)) {
                error = "Please enter a name for the child.";
                return false;
            }

            // From here on the trimmed name is checked and used as the account name. For example,
            // "  Sam " becomes "Sam".
            name = name.Trim();

            // Sanity checks, Windows enforces its own limits as well, these
            // are just clearer error messages than "unknown username or
            // password".
            if (name.Length > 20) {
                error = "Names must be 20 characters or shorter.";
                return false;
            }
            // The first listed character found ends the check with one general message.
            foreach (char c in name) {
                if ("\\/[]:;|=,+*?<>\"".IndexOf(c) >= 0) {
                    error = "Names can't contain any of: \\/[]:;|=,+*?<>\"";
                    return false;
                }
            }

            // UserExists reports false when the lookup itself fails, so creation goes ahead and
            // any clash surfaces from Save().
            if (UserExists(name)) {
                error = $"An account named '{name}' already exists. Try a different name.";
                return false;
            }

            try {
                using (var ctx = new PrincipalContext(ContextType.Machine))
                {
                    using (var user = new UserPrincipal(ctx)) {
                        // The logon name, SAM name and display name are all the same trimmed
                        // string.
                        user.Name            = name;
                        user.SamAccountName  = name;
                        user.DisplayName     = name;
                        user.Description     = "Child account created by 3Eyes Family Safety";
                        user.PasswordNeverExpires = true;

                        if (string.IsNullOrEmpty(password)) {
                            // Passwordless account. PasswordNotRequired must
                            // be set BEFORE Save() — the password-policy check runs
                            // inside Save() and otherwise throws.
                            user.PasswordNotRequired = true;
                        }
                        user.Save();

                        // A real password is set as a second step once the
                        // account exists.
                        if (!string.IsNullOrEmpty(password)) {
                            // If this throws, the account from the first Save() is deleted again,
                            // so none is left without this password and a retry with the same name
                            // can create it.
                            try {
                                user.SetPassword(password);
                                user.Save();
                            }
                            catch {
                                user.Delete();
                                throw;
                            }
                        }
                    }

                    // Add the new account to the built-in Users group, found by its well-known SID.
                    using (var groupUsers = GroupPrincipal.FindByIdentity(ctx, "S-1-5-32-545")) {
                        // A missing Users group leaves membership unchanged and still returns
                        // true. The membership test avoids adding the same account twice.
                        if (groupUsers != null
                            && !groupUsers.GetMembers().Any(m =>
                                    string.Equals(m.SamAccountName, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Looked up again by name because the principal created above has
                            // already been disposed.
                            using (var u = UserPrincipal.FindByIdentity(ctx, name)) {
                                if (u != null) groupUsers.Members.Add(u);
                            }
                            groupUsers.Save();
                        }
                    }
                }

                Logger.Info($"Created child account '{name}'");
                return true;
            }
            catch (PasswordException pe) {
                error = "Windows rejected the password — usually it's too short or too simple. Try a password with at least 8 characters including a number.";
                Logger.Warn($"CreateChildAccount password rejected: {pe.Message}");
                return false;
            }
            catch (PrincipalOperationException poe) {
                // The message is shown to the user verbatim.
                error = poe.Message;
                Logger.Warn($"CreateChildAccount principal error: {poe.Message}");
                return false;
            }
            catch (UnauthorizedAccessException) {
                error = "3Eyes needs to be running as administrator to create accounts. Right-click the 3Eyes shortcut and choose 'Run as administrator'.";
                return false;
            }
            catch (Exception ex) {
                error = ex.Message;
                Logger.Error($"CreateChildAccount failed: {ex}");
                return false;
            }
        }

        private static bool UserExists(string name) {
            try {
                using (var ctx = new PrincipalContext(ContextType.Machine)) {
                    using (var existing = UserPrincipal.FindByIdentity(ctx, name)) {
                        // Any lookup error counts as "doesn't exist".
                        return existing != null;
                    }
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Helper: open the Windows sign-in options page so the parent can
        // set a password for the current account themselves (we don't set
        // passwords programmatically — too risky to silently lock someone
        // out).
        // ------------------------------------------------------------------
        public static void OpenWindowsSignInOptions()
        {
            try {
                // On failure, netplwiz is tried instead. Every failure is swallowed, so the caller
                // gets no signal either way.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:signinoptions") { UseShellExecute = true });
            }
            catch {
                try { System.Diagnostics.Process.Start("netplwiz"); }
                catch { /* nothing else to try */ }
            }
        }

        // ------------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------------
        private static bool SafeBool(object o, bool defaultValue) {
            // A boxed bool is returned directly. Convert.ToBoolean gives false for null, so
            // defaultValue applies only when conversion throws, for example for a non-boolean
            // string.
            if (o is bool b) return b;
            try { return Convert.ToBoolean(o); }
            catch { return defaultValue; }
        }
    }
}
