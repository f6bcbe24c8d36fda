/*
 * Tests the manager, each starting from an account file holding the running account plus a
 * standard child "kid". Most start the portal, often register this device with it, then host Form1
 * in a Window and post page messages; results are read back from the portal's /api/Recorded,
 * per-user registry values under HKEY_USERS by SID, files in the common application data folder,
 * private Form1 fields by reflection and Application.OpenForms. One test instead runs the manager
 * as its own process and drives it over standard input.
 */
using Microsoft.Win32;
using MelteTia.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

namespace MilaTra.Tests
{
    /// <summary>
    /// The manager program: its start, load, page messages, settings channel and tray menu.
    /// </summary>
    public class ManagerTests
    {
        public ManagerTests()
        {
            Machine.Reset();
            // Passing error as the message shows why creation failed, if it does.
            Assert.True(LocalAccountInspector.CreateChildAccount("kid", null, out var error), error);
        }

        [Fact]
        public void Start_HiddenRunsTheLoadSequence_AndCloseAppEndsTheProgram()
        {
            using (var portal = new Portal())
            {
                var output = new ConcurrentQueue<string>();
                // A separate mono process, so it reads a real stdin pipe rather than the test's
                // Console.In, and it inherits the environment variables Machine set, so it shares
                // the test account file, registry and Program Files.
                var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MilaTra.exe")}\" --hidden")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (var program = Process.Start(start))
                {
                    program.OutputDataReceived += (s, e) => output.Enqueue(e.Data ?? "");
                    program.BeginOutputReadLine();
                    Machine.Eventually(() => output.Any(l => l.Contains("Manager startup report sent: OK")), "start-up report");

                    program.StandardInput.WriteLine("closeApp");
                    Assert.True(program.WaitForExit(20000), "closeApp did not end the program");
                    Assert.Equal(0, program.ExitCode);
                }
                Assert.Contains(output, l => l.Contains("Loading app"));
                // Single demands exactly one check-in, and it names the running account, not kid.
                Assert.Equal(Environment.UserName, (string)portal.Recorded()["checkins"].Single()["user"]);
            }
        }

        [Fact]
        public void Load_ChecksInAndSetsTheDevicesChildUsersToRunAtLogin()
        {
            using (var portal = new Portal())
            {
                // The portal assigns only kid: of the running account and kid, only kid is among
                // the seed child's Windows usernames, which is the list the report is expected to
                // carry.
                portal.RegisterDevice(Environment.UserName, "kid");
                using (var window = new Window<Form1>(() => new Form1()))
                {
                    Machine.Eventually(() => portal.Recorded()["reports"].Any(), "start-up report");
                    var report = portal.Recorded()["reports"].Single();
                    Assert.Equal("startup_report", (string)report["action"]);
                    Assert.Equal(new[] { "kid" }, report["users"].Values<string>());

                    Machine.Eventually(() => RunAtLogin("kid") != null, "run-at-login entry");
                    Assert.EndsWith(Path.Combine("JalviDex", "CysaRia", "CysaRia.exe"), RunAtLogin("kid"));
                    Machine.Eventually(() => window.View.Text.Contains("<h1>Sign in</h1>"), "sign-in page");
                }
            }
        }

        [Fact]
        public void SignIn_PostsTheComputerUsers_StoresTheTokenForAllUsers_AndInstallsTheCertificate()
        {
            using (var portal = new Portal())
            {
                portal.RegisterDevice("kid");
                using (var window = new Window<Form1>(() => new Form1()))
                {
                    // The Run value appearing shows kid's hive can be read, which the token check
                    // below depends on.
                    Machine.Eventually(() => RunAtLogin("kid") != null, "kid's hive");
                    // A page message of the form updateData|token signs in to the seeded account.
                    Machine.PostFromPage(window.View, $"updateData|{Portal.Token}");

                    Machine.Eventually(() => window.View.Text.Contains("<h1>Assign users</h1>"), "assign-users page");
                    var device = portal.Recorded()["devices"].Single();
                    // Though only kid was registered above, the sign-in posts both local accounts,
                    // and the portal replaces the device entry with them.
                    Assert.Equal(new[] { Environment.UserName, "kid" }, device["computerUsers"].Values<string>());
                    Assert.Equal(Portal.Token, UserValue("kid", @"Software\JalviDex", "eltabex"));

                    var thumbprint = new X509Certificate2(Machine.CertificatePath, "password").Thumbprint;
                    Machine.Eventually(() =>
                    {
                        using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                        {
                            store.Open(OpenFlags.ReadOnly);
                            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count == 1;
                        }
                    }, "certificate in the trusted roots");

                    // With the portal out of reach the sign-in tells the user.
                    portal.Dispose();
                    // Because the portal was stopped just above, the using block's later Dispose
                    // only waits on an exited process.
                    Machine.PostFromPage(window.View, $"updateData|{Portal.Token}");
                    // The message box is found by type name and closed through BeginInvoke on its
                    // own thread, so the test thread doesn't block on it.
                    var message = OpenForm<Form>(f => f.GetType().Name.Contains("MessageBox"));
                    message.BeginInvoke(new Action(message.Close));
                }
            }
        }

        [Fact]
        public void UserCreated_SavesTheMappingsAndTheSharedListThatOtherInstancesSee()
        {
            using (var portal = new Portal())
            using (var otherInstance = new SharedUserManager("shared_users.json"))
            using (var window = new Window<Form1>(() => new Form1()))
            {
                List<User> seen = null;
                // Subscribes the way another running instance would watch the shared list; the
                // handler runs off the test thread, and Eventually polls seen.
                otherInstance.UsersUpdated += users => seen = users;

                Machine.PostFromPage(window.View, $"updateData|{Portal.Token}");
                // Sent after updateData so the manager already holds the token when the child is
                // reported.
                Machine.PostFromPage(window.View, "userCreated|kid");

                Machine.Eventually(() => seen != null && seen.Any(u => u.Username == "kid" && u.UserId == Guid.Parse(Portal.KidId)), "shared user list update");
                var mappings = JObject.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviDex", "user_mappings.json")));
                Assert.Equal(Portal.KidId, (string)mappings["kid"]);
            }
        }

        [Fact]
        public void SettingsChannel_TakesInTheRegisteredDevicesSettings()
        {
            using (var portal = new Portal())
            {
                portal.RegisterDevice("kid");
                using (var window = new Window<Form1>(() => new Form1()))
                {
                    // allUserSettings is read by reflection and stays null until the settings
                    // channel's RegistrationComplete is taken in; renaming the field makes field
                    // null and this wait throw.
                    var field = typeof(Form1).GetField("allUserSettings", BindingFlags.NonPublic | BindingFlags.Instance);
                    Machine.Eventually(() => field.GetValue(window.Form) != null, "RegistrationComplete");
                    var settings = (AllUserSettings)field.GetValue(window.Form);
                    // Single holds because the seed child has exactly one allowed site and one
                    // blocked site.
                    Assert.Equal("localhost", settings.whitelists.Single().Url);
                    Assert.Equal("blocked.example", settings.blacklists.Single().Url);
                }
            }
        }

        [Fact]
        public void TrayMenu_OpensTheAddChildWizardAndTheAssignUsersDialog()
        {
            using (var portal = new Portal())
            using (var window = new Window<Form1>(() => new Form1()))
            {
                var tray = (NotifyIcon)typeof(Form1).GetField("notifyIconObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.Form);
                var items = tray.ContextMenu.MenuItems.Cast<MenuItem>().ToList();
                // The order matters: indices 1 and 2 below are Add child and Assign users.
                Assert.Equal(new[] { "Show App", "Add child", "Assign users", "Exit" }, items.Select(i => i.Text));

                // BeginInvoke, not Invoke, so the test thread is free to find the form the click
                // opens and close it.
                window.Form.BeginInvoke(new Action(() => items[1].PerformClick()));
                var wizard = OpenForm<OnboardingForm>();
                Machine.PostFromPage(Machine.FindView(wizard), "{\"action\":\"close\"}");
                Machine.Eventually(() => wizard.IsDisposed, "wizard closed");

                window.Form.BeginInvoke(new Action(() => items[2].PerformClick()));
                // Assign users first shows a message box; the dialog is looked for only after that
                // box is closed.
                var message = OpenForm<Form>(f => f.GetType().Name.Contains("MessageBox"));
                message.BeginInvoke(new Action(message.Close));
                var dialog = OpenForm<AssignUsers>();
                Machine.Eventually(() => Machine.FindView(dialog).Text.Contains("<h1>Sign in</h1>"), "portal page in the dialog");
                dialog.BeginInvoke(new Action(dialog.Close));
            }
        }

        /// <summary>
        /// Polls Application.OpenForms for the first T that passes match, or any T when match is
        /// null, and fails after 30 seconds with T's name.
        /// </summary>
        private static T OpenForm<T>(Func<T, bool> match = null) where T : Form
        {
            T form = null;
            Machine.Eventually(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => match?.Invoke(f) ?? true)) != null, typeof(T).Name);
            return form;
        }

        private static string RunAtLogin(string user) => UserValue(user, @"Software\Microsoft\Windows\CurrentVersion\Run", "CysaRia");

        /// <summary>
        /// Finds the user's SID in the machine context and opens HKEY_USERS\SID\keyPath; a missing
        /// key or a non-string value gives null.
        /// </summary>
        private static string UserValue(string user, string keyPath, string name)
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var key = Registry.Users.OpenSubKey($@"{UserPrincipal.FindByIdentity(context, user).Sid.Value}\{keyPath}"))
            {
                return key?.GetValue(name) as string;
            }
        }
    }
}
