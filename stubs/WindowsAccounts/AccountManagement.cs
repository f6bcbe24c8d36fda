// Stand-in for System.DirectoryServices.AccountManagement on the local machine (see AccountStore.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using WindowsAccounts;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        public void Dispose()
        {
        }
    }

    public class PasswordException : Exception
    {
        public PasswordException(string message) : base(message)
        {
        }
    }

    public class PrincipalOperationException : Exception
    {
        public PrincipalOperationException(string message) : base(message)
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public string Name { get; set; }
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public SecurityIdentifier Sid { get; protected set; }

        public abstract void Save();

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private bool passwordSet;

        public UserPrincipal(PrincipalContext context)
        {
        }

        public bool PasswordNeverExpires { get; set; }
        public bool PasswordNotRequired { get; set; }

        /// <summary>
        /// This stub only notes whether the password is non-empty; it keeps no password and checks
        /// no policy. The library stores the password on the account and throws PasswordException
        /// when the password policy rejects it.
        /// </summary>
        public void SetPassword(string newPassword)
        {
            passwordSet = !string.IsNullOrEmpty(newPassword);
        }

        /// <summary>
        /// Creates the account on its first save, where a name that is taken is refused. The machine has Windows'
        /// default password policy (no minimum length), so an account may be saved before its password is set.
        /// </summary>
        public override void Save()
        {
            var accounts = AccountStore.Load();
            var account = Sid == null ? null : AccountStore.Find(accounts, Sid.Value);
            if (account == null)
            {
                if (AccountStore.Find(accounts, SamAccountName ?? Name) != null)
                    throw new PrincipalOperationException("The account already exists.");

                account = new LocalAccount { Sid = AccountStore.NextSid(accounts) };
                accounts.Add(account);
                Sid = new SecurityIdentifier(account.Sid);
            }

            account.Name = SamAccountName ?? Name;
            account.FullName = DisplayName;
            // Once any saved password is recorded, HasPassword stays true in this stub, even if an
            // empty password is set later.
            account.HasPassword |= passwordSet;
            AccountStore.Save(accounts);
        }

        /// <summary>Removes the saved account.</summary>
        public void Delete()
        {
            var accounts = AccountStore.Load();
            accounts.RemoveAll(a => a.Sid == Sid?.Value);
            AccountStore.Save(accounts);
        }

        /// <summary>
        /// This stub matches only the account name (in any case) or the SID string. The library
        /// also accepts other identity forms, such as MACHINE\name.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var account = AccountStore.Find(AccountStore.Load(), identityValue);
            return account == null ? null : From(account);
        }

        internal static UserPrincipal From(LocalAccount account) => new UserPrincipal(null)
        {
            Name = account.Name,
            SamAccountName = account.Name,
            DisplayName = account.FullName,
            Sid = new SecurityIdentifier(account.Sid),
            passwordSet = account.HasPassword
        };
    }

    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly List<Principal> members;

        internal PrincipalCollection(IEnumerable<Principal> members)
        {
            this.members = members.ToList();
        }

        public void Add(UserPrincipal user)
        {
            if (!members.Any(m => m.Sid == user.Sid)) members.Add(user);
        }

        public IEnumerator<Principal> GetEnumerator() => members.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupPrincipal : Principal
    {
        private GroupPrincipal(string name)
        {
            Name = SamAccountName = name;
            Sid = new SecurityIdentifier(AccountStore.Groups[name]);
            Members = new PrincipalCollection(GetMembers());
        }

        public PrincipalCollection Members { get; }

        /// <summary>Only the built-in groups exist; any other name gives null.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var name = AccountStore.Groups.Keys.FirstOrDefault(g =>
                string.Equals(g, identityValue, StringComparison.OrdinalIgnoreCase) || AccountStore.Groups[g] == identityValue);
            return name == null ? null : new GroupPrincipal(name);
        }

        /// <summary>The members as saved, without changes to Members not yet saved.</summary>
        public IEnumerable<Principal> GetMembers() =>
            AccountStore.Load().Where(a => a.Groups.Contains(Name, StringComparer.OrdinalIgnoreCase)).Select(UserPrincipal.From).ToList();

        /// <summary>Writes Members as the group's membership.</summary>
        public override void Save()
        {
            var accounts = AccountStore.Load();
            foreach (var account in accounts)
            {
                account.Groups.RemoveAll(g => string.Equals(g, Name, StringComparison.OrdinalIgnoreCase));
                if (Members.Any(m => m.Sid?.Value == account.Sid)) account.Groups.Add(Name);
            }
            AccountStore.Save(accounts);
        }
    }
}
