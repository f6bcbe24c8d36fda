using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZetaIpc.Runtime.Server;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Management;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MelteTia.Models;
using NLog;
using System.Net.Http;
using System.Net;
using Microsoft.Web.WebView2.Core;
using System.Configuration;
using System.Reflection;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using Nager.PublicSuffix;
using System.Text;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using Timer = System.Windows.Forms.Timer;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Security.Cryptography.X509Certificates;

namespace MilaTra
{
    public partial class Form1 : Form
    {
        public static string device_id = null;

        // App Settings
        internal static string websiteRoot = ConfigurationManager.AppSettings["websiteRoot"] ?? "https://familyguard.example";

        public static AccountInfo accountInfo = new AccountInfo();

        // screentime
        private ScreenTimeTracker _screenTimeTracker;

        private bool runAppAsHidden = false;
        private ProxyServerManager proxyManager;

        public static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private IpcServer ipc_server = new IpcServer();
        private HubConnection? _conn;
        private AllUserSettings allUserSettings = null;
        public bool is_eltabex_user = false;
        public static string current_username = null;
        private UserStorage userStorage;
        private SharedUserManager sharedUserManager;
        private static DomainParser _domainParser;
        private List<string> current3eyesUsers;

        private static string WithDeviceId(string url)
        {
            if (string.IsNullOrEmpty(device_id))
            {
                Logger.Warn($"WithDeviceId: device_id not set yet, sending '{url}' without it — server will fall back to most-recently-active device");
                return url;
            }
            var sep = url.Contains("?") ? "&" : "?";
            return url + sep + "deviceId=" + Uri.EscapeDataString(device_id);
        }

        // Internet-bound API calls must bypass the local proxy.
        private static HttpClient CreateDirectHttpClient(int timeoutSeconds = 30)
        {
            // An empty WebProxy together with UseProxy=false makes requests go straight out, so
            // they never loop back through the local filtering proxy.
            var handler = new HttpClientHandler
            {
                Proxy = new WebProxy(),
                UseProxy = false
            };
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        public Form1()
        {
            InitializeComponent();

            webViewMain.Dock = DockStyle.Fill;

            // Size the window to 90% of the working area of the current screen and centre it
            var screen = Screen.FromPoint(Cursor.Position) ?? Screen.PrimaryScreen;
            var workingArea = screen.WorkingArea;
            int width = (int)(workingArea.Width * 0.9);
            int height = (int)(workingArea.Height * 0.9);
            StartPosition = FormStartPosition.Manual;
            Size = new System.Drawing.Size(width, height);
            this.Location = new System.Drawing.Point(workingArea.Left + (workingArea.Width - width) / 2, workingArea.Top + (workingArea.Height - height) / 2);

            // User mappings and shared user list
            userStorage = new UserStorage("user_mappings.json");
            sharedUserManager = new SharedUserManager("shared_users.json");
            sharedUserManager.UsersUpdated += OnSharedUsersUpdated;

            // Screen-time tracker
            _screenTimeTracker = new ScreenTimeTracker(10, 1.0);

            // Context menu for system tray
            var contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add("Show App", new EventHandler(ContextMenuShowApp));
            contextMenu.MenuItems.Add("Add child", new EventHandler(btnAddChild_Click));
            contextMenu.MenuItems.Add("Assign users", new EventHandler(btnAssignUsers_Click));
            contextMenu.MenuItems.Add("Exit", new EventHandler(ContextMenuExit));
            notifyIconObject.ContextMenu = contextMenu;

            // Timer to update screen time label
            var updateTimer = new Timer();
            // Every 5 seconds the tracker total is read. Nothing is displayed.
            updateTimer.Interval = 5000; // 5 seconds
            updateTimer.Tick += (s, e) => UpdateScreenTimeLabel();
            updateTimer.Start();

            // Domain parser is optional - if initialization fails, the proxy will still work
            // with basic domain matching
            InitializeDomainParserAsync();
        }

        /// <summary>
        /// The parser is always left null, so NormalizeUrl uses plain host parsing.
        /// </summary>
        private async Task InitializeDomainParserAsync()
        {
            try
            {
                Logger.Info("Initializing domain parser...");
                _domainParser = null;
                Logger.Info("Using basic URL parsing (domain parser disabled)");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to initialize domain parser: {ex.Message}");
                // Don't show message box at startup - it's not critical
            }
        }

        private void SystemTrayIconDoubleClick(object sender, MouseEventArgs e)
        {
            // Restore to normal size first (in case we were minimized by the toggle button)
            this.WindowState = FormWindowState.Minimized;
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }

        private async void ContextMenuExit(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("ContextMenuExit() Starting application shutdown...");

                // The proxy stops first so browsing is not left pointing at a dead local port.
                // This order differs from Shutdown.
                if (proxyManager != null)
                {
                    await proxyManager.StopAsync();
                }
                
                if (_conn != null) await _conn.DisposeAsync();
                WindowsKeyInterceptor.UninstallHook();
                _screenTimeTracker?.Dispose();
                sharedUserManager?.Dispose();
                Logger.Info("ContextMenuExit() Application exiting !!");
            }
            catch (Exception ex)
            {
                Logger.Error($"ContextMenuExit() Error during shutdown: {ex.Message}");
            }
            
            notifyIconObject.Visible = false;
            Application.Exit();
            // Environment.Exit ends the process even if foreground threads, such as the proxy or
            // SignalR, are still alive after Application.Exit.
            Environment.Exit(0);
        }

        private void ContextMenuShowApp(object sender, EventArgs e)
        {
            ShowApplication();
        }

        private void UpdateScreenTimeLabel()
        {
            double todayMinutes = _screenTimeTracker.GetTotalScreenTimeMinutes();
            // label removed - screen time is logged to server
        }

        private void button1_Click(object sender, EventArgs e)
        {
        }

        // Method to encode string to base64
        public static string EncodeToBase64(string input)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(bytes);
        }

        // Encode URL for safe transfer in .NET
        public static string EncodeToUrlSafeBase64(string text)
        {
            // Convert string to byte array
            byte[] bytes = Encoding.UTF8.GetBytes(text);

            // Convert to base64
            string base64 = Convert.ToBase64String(bytes);

            // Replace URL-unsafe characters
            // '/' -> '_'
            // '+' -> '-'
            // '=' -> '' (remove padding)
            return base64.Replace('+', '-')
                         .Replace('/', '_')
                         .TrimEnd('=');
        }

        // Simplified helper to create the parent request URL
        public static string CreateParentRequestForUrl(string url)
        {
            // The payload is built as XML, then Base64, then URL-encoded, so the page link carries
            // no raw angle brackets. The visited URL is HTML-encoded first so that a '<' or '&' in
            // it cannot break the element structure. Ticks come from local time, so each call
            // produces a different value even for the same URL.
            string xml = EncodeToBase64($"<x><u>{current_username}</u><url>{HttpUtility.HtmlEncode(url)}</url><did>{device_id}</did><t>{DateTime.Now.Ticks}</t></x>");
            return $"{websiteRoot}/Allow?xd={HttpUtility.UrlEncode(xml)}";
        }

        private async void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Loading app  ...");

                // Remove any potential 8080 proxy
                DalvaLor.WindowsProxy.RemoveSystemProxy();

                // generate unique device id
                device_id = ComputerIdentifier.GetUniqueComputerId();
                Logger.Info($"Generated device ID: {device_id}");

                // Settings channel: the portal answers the registration with this device's settings.
                _ = RegisterWithServer();

                // Each launch gets a fresh random WebView2 user-data folder, so cookies and
                // sign-in state never carry over between runs. File.Exists on a new random name is
                // false, so the folder is always created.
                string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                if (!File.Exists(tempDirectory))
                {
                    Directory.CreateDirectory(tempDirectory);
                }

                // Initialize the CoreWebView2 component.
                var env = await CoreWebView2Environment.CreateAsync(null, tempDirectory);
                await webViewMain.EnsureCoreWebView2Async(env);

                webViewMain.Source = new Uri(WithDeviceId($"{websiteRoot}/Signin?type=desktop"));
                webViewMain.CoreWebView2.PermissionRequested += WebView2_PermissionRequested;

                webViewMain.CoreWebView2.Settings.AreDevToolsEnabled = false; // disable-dev-tools
                webViewMain.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false; // disable-accelerator-keys
                webViewMain.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false; // disable-context-menu                             

                webViewMain.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                FormBorderStyle = FormBorderStyle.Sizable;
                TopMost = false;

                // Started with --hidden: only the tray icon stays.
                if (runAppAsHidden) HideApplication();

                // Clears a leftover system proxy on 8080 from an earlier run, so pages still load
                // before this app's proxy starts.
                DalvaLor.WindowsProxy.CleanupStaleProxy(port: 8080);

                // Add firewall rule to allow inbound connections to eltaBexProxy
                EnsureProxyFirewallRule();

                // Checkin current user FIRST (before checking eltabex users)
                bool checkinSuccess = await CheckinCurrentUser();
                Logger.Info($"CheckinCurrentUser result: {checkinSuccess}");

                var (username, userType) = GetCurrentUserInfo();

                // Now check if current user is a eltabex user
                current3eyesUsers = await Get3EyesUsers();
                Logger.Info($"Current user:{username} eltabex:{string.Join(",", current3eyesUsers)} isAdmin:{userType == UserType.Administrator}");

                // Lower-cased so the comparison below is case-insensitive against server
                // usernames. This assignment must happen before SetAppToRunForAll3EyesUsers and
                // the startup report, because both read static state.
                current_username = username.ToLower();

                // Get3EyesUsers returns an empty list both on failure and on a null response, so
                // this branch only guards against other changes.
                if (current3eyesUsers == null)
                {
                    Logger.Info("No eltabex users assigned to this device");
                    current3eyesUsers = new List<string>();
                    is_eltabex_user = false;
                }
                else
                {
                    is_eltabex_user = current3eyesUsers.Any(x => x.ToLower() == current_username);
                }

                // A child's Windows account browses through the filtering proxy.
                if (is_eltabex_user) RunProxy();

                // set run at startup so CysaRia can do the work
                SetAppToRunForAll3EyesUsers();

                // Send a status report to the API so we can monitor child app startup
                SendManagerStartupReport(checkinSuccess, current3eyesUsers);
            }
            catch (Exception ex)
            {
                Logger.Error($"Form1_load() Exception msg:{ex.Message} stack:{ex.StackTrace}");
                MessageBox.Show($"A Load error occurred '{ex.Message}' at {ex.StackTrace} ---> Contact admin@familyguard.example", "An error occurred", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        private async void SetAppToRunForAll3EyesUsers()
        {
            await Task.Run(() =>
            {
                // Use ProgramW6432 for 64-bit Program Files, fallback to ProgramFiles
                var (dir, exe) = GetChildAppAndPath();

                // Users that already have the "CysaRia" entry are left untouched. Running it
                // again is harmless and only rewrites entries that are missing.
                foreach (string user in current3eyesUsers)
                {
                    // check if app is set to run at startup
                    if (AppStartupManager.IsRunAtLoginSet(user, "CysaRia")) { Logger.Info($"User {user} is set to run at startup"); }
                    else
                    {
                        var fullpath = Path.Combine(dir, exe);
                        Logger.Info($"Setting User {user} to run at startup. Path: {fullpath}");
                        AppStartupManager.SetRunAtLogin(user, "CysaRia", fullpath);
                    }
                }
            });
        }

        public static string GetChildAppPath()
        {
            // ProgramW6432 points to the 64-bit Program Files even from a 32-bit process. The
            // fallbacks apply on 32-bit Windows or when the variable is absent.
            string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432")
                                      ?? Environment.GetEnvironmentVariable("ProgramFiles")
                                      ?? @"C:\Program Files";
            return Path.Combine(programFilesPath, "JalviDex", "CysaRia", "CysaRia.exe");
        }

        public static (string directory, string executable) GetChildAppAndPath()
        {
            string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432")
                                      ?? Environment.GetEnvironmentVariable("ProgramFiles")
                                      ?? @"C:\Program Files";
            return (Path.Combine(programFilesPath, "JalviDex", "CysaRia"), "CysaRia.exe");
        }

        private async Task<List<string>> Get3EyesUsers()
        {
            try
            {
                using (HttpClient client = CreateDirectHttpClient(30))
                {
                    // Build API URL with query parameters
                    string apiUrl = $"{websiteRoot}/api/GetUsersForDeviceId?deviceId={Uri.EscapeDataString(device_id)}";
                    Logger.Info($"Calling GET API: {apiUrl}");

                    // Send GET request
                    HttpResponseMessage response = await client.GetAsync(apiUrl);
                    response.EnsureSuccessStatusCode();

                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    Logger.Info($"Users API Response: {jsonResponse}");

                    // Deserialize JSON array of usernames
                    var users = JsonConvert.DeserializeObject<List<string>>(jsonResponse);

                    Logger.Info($"Retrieved {users?.Count ?? 0} users from eltaBex API");
                    return users ?? new List<string>();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to retrieve users from eltaBex API error:{ex.Message} stack:{ex.StackTrace}");
                return new List<string> { };
            }
        }

        private async Task<bool> RegisterWithServer()
        {
            try
            {
                Logger.Info("RegisterWithServer started");

                _conn = new HubConnectionBuilder()
                .WithUrl(websiteRoot + "/settings-updates")
                .WithAutomaticReconnect()
        .ConfigureLogging(logging =>
        {
            logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            logging.AddProvider(new DebugLoggerProvider());
        })
                .Build();

                Logger.Info("SignalR connection built");

                _conn.On<string>("DataChanged", (itemId) =>
                {
                    Logger.Info($"DataChanged event received for itemId: {itemId}");
                    // Handlers run on a SignalR thread, so any UI work here must be marshalled
                    // with BeginInvoke.
                    this.BeginInvoke(new Action(() =>
                    {
                        // Handle data changes if needed
                    }));
                });

                _conn.On<string>("RegistrationComplete", OnUserSettingsUpdated);
                Logger.Info("RegistrationComplete handler registered");

                _conn.On<string>("RegistrationFailed", (message) =>
                {
                    Logger.Error($"RegistrationFailed received: {message}");
                });

                _conn.On<string>("OnNewUrlWhitelisted", (message) =>
                {
                    Logger.Info($"OnNewUrlWhitelisted received: {message}");
                });

                Logger.Info("Starting SignalR connection...");
                await _conn.StartAsync();
                Logger.Info("SignalR connection started successfully");

                var deviceData = new DeviceRegistrationModel { DeviceId = device_id };

                string? windowsLogon = GetCurrentWindowsUser();
                Logger.Info($"Current Windows user: {windowsLogon}");

                if (windowsLogon != null)
                {
                    var parts = windowsLogon.Split('\\');
                    if (parts.Length > 1)
                    {
                        deviceData.Name = parts.Last();
                        deviceData.DeviceType = parts.First();
                        Logger.Info($"Device name: {deviceData.Name}, Device type: {deviceData.DeviceType}");
                    }
                }
                else
                {
                    Logger.Error("Failed to determine current Windows user");
                    return false;
                }

                string deviceDataJson = JsonConvert.SerializeObject(deviceData);
                Logger.Info($"Sending device registration data: {deviceDataJson}");

                await _conn.InvokeAsync("RegisterDevice", deviceData);
                Logger.Info("RegisterDevice call completed");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"RegisterWithServer() Exception msg :{ex.Message} stack:{ex.StackTrace} inner:{ex.InnerException?.Message}");
                return false;
            }
        }

        private void OnUserSettingsUpdated(string json)
        {
            try
            {
                Logger.Info($"OnUserSettingsUpdated called with JSON: {json}");

                AllUserSettings? settings = JsonConvert.DeserializeObject<AllUserSettings>(json);

                if (settings == null)
                {
                    Logger.Error("Deserialized AllUserSettings is null");
                    return;
                }

                Logger.Info("Successfully deserialized AllUserSettings object");
                Logger.Info($"Blacklists count: {settings.blacklists?.Count ?? 0}");
                Logger.Info($"Whitelists count: {settings.whitelists?.Count ?? 0}");
                Logger.Info($"ComputerUsers count: {settings.computerUsers?.Count ?? 0}");
                Logger.Info($"AccessWindows count: {settings.accessWindows?.Count ?? 0}");

                // Log details of the first few items for debugging
                if (settings.whitelists != null && settings.whitelists.Count > 0)
                {
                    Logger.Info($"First whitelist URL: {settings.whitelists[0]?.Url ?? "null"}");
                }

                if (settings.blacklists != null && settings.blacklists.Count > 0)
                {
                    Logger.Info($"First blacklist URL: {settings.blacklists[0]?.Url ?? "null"}");
                }

                // Keep a pointer to the raw settings object
                allUserSettings = settings;
                Logger.Info("Settings assigned to allUserSettings");
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception in OnUserSettingsUpdated: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");
            }
        }

        public static string? GetCurrentWindowsUser()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return identity?.Name;
            }
            catch (SecurityException ex)
            {
                Console.Error.WriteLine($"Security error retrieving current user: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"An error occurred retrieving current user: {ex.Message}");
                return null;
            }
        }

        #region Create UI responses

        private void WebView2_PermissionRequested(object obj, CoreWebView2PermissionRequestedEventArgs args)
        {
            if (args.PermissionKind == CoreWebView2PermissionKind.Microphone)
            {
                args.State = CoreWebView2PermissionState.Allow;
                args.Handled = true;
            }
        }

        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string data = e.TryGetWebMessageAsString();

            // Any message starting with "closeApp" ends the process immediately, with no cleanup
            // of the proxy or hooks.
            if (data.StartsWith("closeApp"))
            {
                notifyIconObject.Visible = false;
                Environment.Exit(0);
            }
            else
            {
                // The expected form is "verb|argument" with exactly two parts. A token containing
                // '|' yields more parts and falls through to the error box.
                string[] details = data.Split('|');
                if (details.Length == 2 && details[0] == "updateData")
                {
                    UpdateUserSettings(details[1]);

                    // Defer the wizard to the next UI tick
                    this.BeginInvoke(new Action(RunOnboardingIfNeeded));
                }
                else if (details.Length == 2 && details[0] == "userCreated")
                {
                    try
                    {
                        Logger.Info("Fetching user info from eltaBex API...");

                        using var client = CreateDirectHttpClient(30);
                        var api_url = $"{websiteRoot}/api/GetChildAccountDevices?token={accountInfo.token}";
                        // .Result waits synchronously on the UI thread, so the window stays frozen
                        // for up to the 30-second timeout.
                        var response = client.GetAsync(api_url).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            var json = response.Content.ReadAsStringAsync().Result;
                            var childUsers = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

                            if (childUsers != null)
                            {
                                // Each key is a username and each value a user id. SetUser per
                                // entry updates existing names, and everything is saved once after
                                // the loop.
                                foreach (var kvp in childUsers)
                                {
                                    userStorage.SetUser(kvp.Key, kvp.Value);
                                }
                                
                                userStorage.SaveToDisk();
                                
                                // Update the shared user list
                                UpdateSharedUserList();
                            }
                        }
                        else
                        {
                            Logger.Error($"Failed to fetch user info from eltaBex API. Status code: {response.StatusCode}");
                            MessageBox.Show("Failed to fetch user info from eltaBex. Contact info@familyguard.example");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error fetching user info: {ex.Message}");
                    }
                }
                else
                {
                    MessageBox.Show("Invalid response from eltaBex. Contact info@familyguard.example");
                }
            }
        }

        #endregion

        private void btnAssignUsers_Click(object sender, EventArgs e)
        {
            AssignUsers assign_users = new AssignUsers();
            assign_users.ShowDialog();
        }

        private void btnAddChild_Click(object sender, EventArgs e)
        {
            ShowAddChildWizard();
        }

        /// <summary>
        /// On signin / settings refresh, open the setup wizard when the machine still needs setup:
        ///   • the current Windows account doesn't require a password, or
        ///   • every local user is an administrator.
        /// </summary>
        private void RunOnboardingIfNeeded()
        {
            try
            {
                if (!NeedsOnboarding()) return;

                using var wizard = new OnboardingForm(forceCreateChildPage: false);
                Logger.Info($"Showing onboarding wizard — machine state still needs setup");
                wizard.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Logger.Error($"Onboarding wizard failed: {ex.Message}");
            }
        }

        private static bool NeedsOnboarding()
        {
            try
            {
                bool noPassword = !LocalAccountInspector.CurrentUserRequiresPassword();
                var users = LocalAccountInspector.EnumerateRealUsers();
                // This is true when no local user is non-admin, including when the list is empty.
                bool noLocalAdmin = !users.Any(u => !u.IsAdmin);

                return noPassword || noLocalAdmin;
            }
            catch (Exception ex)
            {
                // On failure the wizard is skipped rather than shown, so a broken account check
                // never blocks sign-in.
                Logger.Warn($"NeedsOnboarding check failed (defaulting to false): {ex.Message}");
                return false;
            }
        }

        public void ShowAddChildWizard()
        {
            try
            {
                using var wizard = new OnboardingForm(forceCreateChildPage: true);
                wizard.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Logger.Error($"ShowAddChildWizard failed: {ex.Message}");
                MessageBox.Show(this, $"Couldn't open the Add-child wizard: {ex.Message}",
                    "eltaBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void UpdateUserSettings(string _token)
        {
            try
            {
                using (HttpClient client = CreateDirectHttpClient(30))
                {
                    var all_users = GetComputerUsers();

                    // A new AccountInfo replaces the previous one each time, so fields set
                    // elsewhere on the old instance are dropped.
                    accountInfo = new AccountInfo();
                    accountInfo.token = _token;
                    accountInfo.uid = ConfigurationManager.AppSettings["uid"];
                    accountInfo.deviceId = device_id;

                    // Prepare the JSON payload
                    var payload = JsonConvert.SerializeObject(new
                    {
                        deviceId = device_id,
                        name = GetComputerName(),
                        computer_users = all_users,
                        deviceBrand = "windows",
                        token = _token
                    });

                    // Set the URL for the POST request
                    var url = $"{websiteRoot}/api/SetDesktopSettings";

                    // Create HttpContent for the POST request
                    var content = new StringContent(payload, Encoding.UTF8, "application/json");

                    // Make the POST request
                    HttpResponseMessage response = await client.PostAsync(url, content);

                    // Handle the response
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();

                        webViewMain.Source = new Uri(WithDeviceId($"{websiteRoot}/AssignDesktopUsers?from=desktop"));

                        // Install certificate in background so UI doesn't freeze
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(4000);
                            await InstallProxyCertificate();
                            await CopyCertificateToAppData();
                        });
                    }
                    else
                    {
                        Logger.Error($"Failed to assign users. Status code: {response.StatusCode}");
                        MessageBox.Show("Can not assign users - Invalid response from eltaBex. Contact info@familyguard.example");
                    }

                    // Store eltaBex token for all users
                    JalviDexRegistry.SetRegistryValueForAllUsers("eltabex", _token);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"UpdateUserSettings() Exception msg:{ex.Message} stack:{ex.StackTrace}");
                MessageBox.Show($"Can not assign users - {ex.Message}. Contact info@familyguard.example");
            }
        }

        private string? GetComputerName()
        {
            // 1) Try Environment.MachineName
            string? name = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(name)) return name;

            // 2) Fallback to Dns.GetHostName()
            name = Dns.GetHostName();
            if (!string.IsNullOrWhiteSpace(name)) return name;

            // 3) Last-chance fallback via Environment.GetEnvironmentVariable
            name = Environment.GetEnvironmentVariable("COMPUTERNAME");
            if (!string.IsNullOrWhiteSpace(name)) return name;

            // Could not determine a valid name
            return null;
        }

        public static List<string> GetComputerUsers()
        {
            // local list of all users on this computer
            var usernames = new List<string>();

            // The WinNT provider lists local accounts only. Built-in accounts are excluded by
            // exact, case-sensitive name, so a renamed Administrator would be included.
            string machinePath = $"WinNT://{Environment.MachineName},computer";

            using (var machineEntry = new DirectoryEntry(machinePath))
            {
                foreach (DirectoryEntry childEntry in machineEntry.Children)
                {
                    // If the entry is a User (class = "User") and it's not
                    // one of the system/built-in accounts, add to the list
                    if (childEntry.SchemaClassName == "User" && childEntry.Name != "WDAGUtilityAccount" && childEntry.Name != "DefaultAccount" && childEntry.Name != "Administrator" && childEntry.Name != "Guest")
                        usernames.Add(childEntry.Name);
                }
            }

            return usernames;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        // Shutdown the UI app 
        public async void Shutdown()
        {
            try
            {
                Logger.Info("Starting application shutdown...");

                if (_conn != null) await _conn.DisposeAsync();
                WindowsKeyInterceptor.UninstallHook();
                _screenTimeTracker?.Dispose();
                sharedUserManager?.Dispose();

                if (proxyManager != null)
                {
                    await proxyManager.StopAsync();
                }

                Logger.Info("Application exiting !!");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error during shutdown: {ex.Message}");
            }
        }

        public async void RunProxy()
        {
            // run proxy
            if (proxyManager == null) proxyManager = new ProxyServerManager(Logger, 8000, $"{websiteRoot}/Allow");

            // Settings are loaded before the proxy starts, so the first requests are filtered with
            // current rules. A fetch failure is logged and the proxy starts anyway.
            GetLatestUserSettings();

            await proxyManager.StartAsync();
        }

        private void GetLatestUserSettings()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string all_users = String.Join(",", GetComputerUsers().ToArray());

                    string url = $"{websiteRoot}/api/GetUserSettingsByDeviceId?device_id=" + Uri.EscapeDataString(device_id) + "&computer_name=" + Uri.EscapeDataString(GetComputerName()) + "&username=" + Uri.EscapeDataString(GetCurrentUsername());

                    Logger.Debug($"URL:" + url);

                    // get all user settings in one go.
                    string json = client.DownloadString(url);

                    if (string.IsNullOrWhiteSpace(json))
                    {
                        Logger.Error("Failed to get rule xml from server");
                        return;
                    }

                    Logger.Info("Got server XML[" + json + $"] for device-id[" + device_id + "] url:" + url);

                    // Deserialize the JSON response into an AllUserSettings object
                    allUserSettings = JsonConvert.DeserializeObject<AllUserSettings>(json);

                    // This throws if blacklists is missing. The catch below then skips
                    // UpdateUserSettings.
                    Logger.Debug($"Got all user settings from server. Blacklist has {allUserSettings.blacklists.Count} items");

                    // Initialize user checking lists
                    proxyManager.UpdateUserSettings(allUserSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception getting rule xml from server msg:{ex.Message} stack:{ex.StackTrace}");
            }
        }

        // Normalize URL by removing www prefix and converting to lowercase
        // e.g. "https://www.youtube.com/at1.1234" -> "youtube.com"
        private string NormalizeUrl(string url)
        {
            try
            {
                // Try to parse as URI to extract the host
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    // If not a valid absolute URI, try adding https:// prefix
                    string urlWithProtocol = "https://" + url;
                    if (!Uri.TryCreate(urlWithProtocol, UriKind.Absolute, out uri))
                    {
                        Logger.Debug($"Failed to parse URL even with https prefix: {url}");
                        return url;
                    }
                }

                // If domain parser is available, use it to get the registrable domain
                if (_domainParser != null)
                {
                    var domainInfo = _domainParser.Parse(uri.Host);
                    if (domainInfo != null)
                    {
                        // RegistrableDomain gives us domain + TLD (e.g., "youtube.com" from "www.youtube.com")
                        string normalized = domainInfo.RegistrableDomain ?? domainInfo.Domain ?? uri.Host;
                        Logger.Debug($"Normalized '{url}' to domain: '{normalized}'");
                        return normalized;
                    }
                    else
                    {
                        Logger.Debug($"Domain parser failed for host: {uri.Host}");
                    }
                }

                // Fallback: just return the host (which should already don't include path/port)
                return uri.Host;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error normalizing URL '{url}': {ex.Message}");
                // Last resort: try to extract any domain-like part
                try
                {
                    // This runs only after an exception. The input is parsed again without the
                    // scheme retry, and the raw input is returned if parsing fails.
                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                    {
                        return uri.Host;
                    }
                }
                catch { }
                return url;
            }
        }

        // Check if a URL matches a blacklist/whitelist entry using normalized domains
        private bool UrlMatches(string targetUrl, string ruleUrl)
        {
            try
            {
                // First, try exact string match (fastest)
                if (string.Equals(targetUrl, ruleUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Try substring match (for partial URL visits)
                if (targetUrl.StartsWith(ruleUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Normalize both URLs to their core domains
                string normalizedTarget = NormalizeUrl(targetUrl);
                string normalizedRule = NormalizeUrl(ruleUrl);

                // Check if normalized domains match exactly
                if (string.Equals(normalizedTarget, normalizedRule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Check if target is a subdomain of rule (e.g., "www.youtube.com" matches "youtube.com")
                if (normalizedTarget.EndsWith("." + normalizedRule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error comparing URLs '{targetUrl}' and '{ruleUrl}': {ex.Message}");
                return false;
            }
        }

        public void HideApplication()
        {
            ShowInTaskbar = false; // Hide from taskbar
            this.Visible = false;

            // Navigating to the sign-out handler clears the parent session when the window hides.
            webViewMain.Source = new Uri($"{websiteRoot}/Signin?handler=Signout");
        }

        public void ShowApplication()
        {
            this.Visible = true;
            ShowInTaskbar = true; // Show in taskbar
            WindowState = FormWindowState.Normal; // Restore window
            Activate(); // Bring to the front

            // Reloads the sign-in page, so the parent signs in again after each show.
            webViewMain.Source = new Uri(WithDeviceId($"{websiteRoot}/Signin?type=desktop"));
        }

        private void OnSharedUsersUpdated(List<User> users)
        {
            try
            {
                Logger.Info($"Received shared user list update with {users?.Count ?? 0} users");

                // Update UI if needed
                if (this.InvokeRequired)
                {
                    // Re-entered on the UI thread. The return prevents the body from running
                    // twice.
                    this.Invoke(new Action<List<User>>(OnSharedUsersUpdated), users);
                    return;
                }

                // Log the users for now - you might want to update a UI element
                foreach (var user in users ?? new List<User>())
                {
                    Logger.Debug($"User in shared list: {user.Username} ({user.UserId})");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing shared user list update");
            }
        }

        private void UpdateSharedUserList()
        {
            try
            {
                // Convert user mappings to User objects
                var currentUsers = new List<User>();
                var userMappings = userStorage.GetAllUsers();
                
                foreach (var mapping in userMappings)
                {
                    // userMappings contains Username -> UserId mapping
                    currentUsers.Add(new User
                    {
                        UserId = Guid.TryParse(mapping.Value, out var parsedGuid) ? parsedGuid : Guid.NewGuid(),
                        Username = mapping.Key, // Key is Username in user_mappings.json
                        Email = $"{mapping.Key}@local", // Generate email from Username
                        Role = "child",
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    });
                }

                // Update the shared user list
                Task.Run(async () =>
                {
                    bool success = await sharedUserManager.SaveUsersAsync(currentUsers);
                    if (success)
                    {
                        Logger.Info($"Successfully updated shared user list with {currentUsers.Count} users");
                    }
                    else
                    {
                        Logger.Warn("Failed to update shared user list");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating shared user list");
            }
        }

        internal void SetAppToInvisible()
        {
            runAppAsHidden = true;
        }

        public string GetCurrentUsername()
        {
            try
            {
                return Environment.UserName;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get current username");
                return "Unknown";
            }
        }

        public UserType GetCurrentUserType()
        {
            try
            {
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator) ? UserType.Administrator : UserType.Standard;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to determine user type");
                return UserType.Standard;
            }
        }

        public (string username, UserType userType) GetCurrentUserInfo()
        {
            string username = GetCurrentUsername();
            UserType userType = GetCurrentUserType();
            return (username, userType);
        }

        public string GetWindowsVersion()
        {
            try
            {
                var osVersion = Environment.OSVersion.Version;

                // Windows 11 is version 10.0.22000 or higher
                if (osVersion.Major == 10 && osVersion.Minor == 0)
                {
                    int build = osVersion.Build;
                    // Windows 11 still reports version 10.0, so only the build number, 22000 or
                    // higher, tells it apart.
                    if (build >= 22000)
                    {
                        return "11";
                    }
                    else
                    {
                        return "10";
                    }
                }
                else if (osVersion.Major == 6 && osVersion.Minor == 3)
                {
                    return "8.1";
                }
                else if (osVersion.Major == 6 && osVersion.Minor == 2)
                {
                    return "8";
                }
                else if (osVersion.Major == 6 && osVersion.Minor == 1)
                {
                    return "7";
                }

                // Unlisted versions come back as "major.minor", for example "6.0".
                return $"{osVersion.Major}.{osVersion.Minor}";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get Windows version");
                return "Unknown";
            }
        }

        public async Task<bool> CheckinCurrentUser()
        {
            try
            {
                Logger.Info("Starting user checkin");

                using (HttpClient client = CreateDirectHttpClient(30))
                {
                    // Build API URL with query parameters
                    string apiUrl = $"{websiteRoot}/api/CheckinCurrentUser" +
                                    $"?deviceId={Uri.EscapeDataString(device_id)}" +
                                    $"&computer_name={Uri.EscapeDataString(GetComputerName())}" +
                                    $"&os=windows" +
                                    $"&version={GetWindowsVersion()}" +
                                    $"&user={Uri.EscapeDataString(GetCurrentUsername())}";

                    Logger.Info($"Calling CheckinCurrentUser API: {apiUrl}");

                    // Send GET request
                    HttpResponseMessage response = await client.GetAsync(apiUrl);
                    response.EnsureSuccessStatusCode();

                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    Logger.Info($"CheckinCurrentUser API Response: {jsonResponse}");

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to checkin current user. Error: {ex.Message}");
                return false;
            }
        }

        private void EnsureProxyFirewallRule()
        {
            try
            {
                // Use the shared proxy location.
                var proxyPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "eltaBex", "3Prox", "eltaBexProxy.exe");

                // When the proxy is not installed, no rule is added. This check runs on every
                // load, so the rule gets added on a later start once the file exists.
                if (!File.Exists(proxyPath))
                {
                    Logger.Debug($"Proxy exe not found at {proxyPath}, skipping firewall rule");
                    return;
                }

                // Check if rule already exists
                using var checkProcess = new Process();
                checkProcess.StartInfo.FileName = "netsh";
                checkProcess.StartInfo.Arguments = "advfirewall firewall show rule name=\"eltaBex Proxy (Shared)\"";
                checkProcess.StartInfo.UseShellExecute = false;
                checkProcess.StartInfo.RedirectStandardOutput = true;
                checkProcess.StartInfo.CreateNoWindow = true;
                checkProcess.Start();
                // Standard output is read to the end before WaitForExit. Otherwise netsh could
                // block on a full output pipe while this thread waits for it to exit.
                var output = checkProcess.StandardOutput.ReadToEnd();
                checkProcess.WaitForExit();

                // Rule exists if output contains proxy name
                if (output.Contains("eltaBex Proxy"))
                {
                    Logger.Debug("Firewall rule for eltaBexProxy already exists");
                    return;
                }

                // Add inbound rule
                using var addProcess = new Process();
                addProcess.StartInfo.FileName = "netsh";
                // The rule is tied to the proxy executable, not to a port, so it keeps working if
                // the proxy's port changes. Running netsh add needs elevation, and a failure is
                // only logged.
                addProcess.StartInfo.Arguments = $"advfirewall firewall add rule name=\"eltaBex Proxy (Shared)\" dir=in action=allow program=\"{proxyPath}\" enable=yes profile=any";
                addProcess.StartInfo.UseShellExecute = false;
                addProcess.StartInfo.CreateNoWindow = true;
                addProcess.Start();
                addProcess.WaitForExit();
                Logger.Info("Added firewall rule for eltaBexProxy");
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not add firewall rule for proxy: {ex.Message}");
            }
        }

        private void SendManagerStartupReport(bool checkinSuccess, List<string> users)
        {
            try
            {
                string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432")
                                         ?? Environment.GetEnvironmentVariable("ProgramFiles")
                                         ?? @"C:\Program Files";
                string certPath = Path.Combine(programFilesPath, "JalviDex", "Certificates", "rootCert.pfx");
                bool certExists = File.Exists(certPath);

                // The report is assembled on the calling thread so it captures the values at
                // startup time. Only the POST runs in the background.
                var report = new
                {
                    device_id = device_id,
                    client_device_id = current_username,
                    datetime = DateTime.UtcNow.ToString("o"),
                    action = checkinSuccess ? "startup_report" : "startup_error",
                    status = "manager_startup",
                    message = checkinSuccess ? "MilaTra started successfully" : "MilaTra started with errors",
                    checkin_success = checkinSuccess,
                    users_count = users?.Count ?? 0,
                    users = users ?? new List<string>(),
                    certificate_exists = certExists,
                    certificate_path = certPath,
                    is_eltabex_user = is_eltabex_user,
                    app_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
                };

                string json = JsonConvert.SerializeObject(report);
                string reportUrl = $"{websiteRoot}/api/ReportChildStatusProblem";

                // Fire-and-forget with a 15-second timeout. A failure is logged and never reaches
                // the user.
                _ = Task.Run(() =>
                {
                    try
                    {
                        using (var httpClient = CreateDirectHttpClient(15))
                        {
                            var content = new StringContent(json, Encoding.UTF8, "application/json");
                            var resp = httpClient.PostAsync(reportUrl, content).Result;
                            Logger.Info($"Manager startup report sent: {resp.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Failed to send manager startup report: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error preparing manager startup report: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the proxy's root certificate to the machine's trusted roots, from where CopyCertificateToAppData
        /// finds it. A missing file is logged.
        /// </summary>
        private async Task InstallProxyCertificate()
        {
            try
            {
                string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432")
                                         ?? Environment.GetEnvironmentVariable("ProgramFiles")
                                         ?? @"C:\Program Files";
                string certPath = Path.Combine(programFilesPath, "JalviDex", "Certificates", "rootCert.pfx");
                if (!File.Exists(certPath)) certPath = Path.Combine(Directory.GetCurrentDirectory(), "rootCert.pfx");
                if (!File.Exists(certPath))
                {
                    Logger.Warn($"Proxy certificate not found, not installed: {certPath}");
                    return;
                }

                // The same password ProxyServerManager passes to the proxy.
                var certificate = new X509Certificate2(certPath, ProxyServerManager.CertificatePassword);
                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
                Logger.Info($"Installed proxy root certificate {certificate.Thumbprint} from {certPath}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error installing proxy certificate: {ex.Message}");
            }
        }

        private async Task CopyCertificateToAppData()
        {
            try
            {
                Logger.Info("Copying certificate to AppData for standard user access...");

                // Find certificate: installed location, then local
                // Use ProgramW6432 for 64-bit Program Files, fallback to ProgramFiles
                string programFilesPath = Environment.GetEnvironmentVariable("ProgramW6432")
                                         ?? Environment.GetEnvironmentVariable("ProgramFiles")
                                         ?? @"C:\Program Files";
                string sourcePath = Path.Combine(programFilesPath, "JalviDex", "Certificates", "rootCert.pfx");

                // Falls back to the working directory. When neither file exists, the copy below is
                // skipped.
                if (!File.Exists(sourcePath))
                {
                    // Try local path
                    string localPath = Path.Combine(Directory.GetCurrentDirectory(), "rootCert.pfx");
                    if (File.Exists(localPath)) sourcePath = localPath;
                    else Logger.Warn($"Certificate not found at installed path: {sourcePath} or local path: {localPath}");
                }

                // Destination path - use AppData for user access without admin
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string certDir = Path.Combine(appDataPath, "eltaBex");
                string destPath = Path.Combine(certDir, "rootCert.pfx");

                // Ensure directory exists
                if (!Directory.Exists(certDir))
                {
                    Directory.CreateDirectory(certDir);
                    Logger.Info($"Created certificate directory: {certDir}");
                }

                // Copy certificate
                if (File.Exists(sourcePath))
                {
                    // Overwrite replaces an older certificate copy on every settings refresh.
                    File.Copy(sourcePath, destPath, overwrite: true);
                    Logger.Info($"Certificate copied to: {destPath}");
                }
                else
                {
                    Logger.Warn($"Source certificate not found at: {sourcePath}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error copying certificate to AppData: {ex.Message}");
            }
        }
    }

}
