/*
 * Builds the machine the tests run on. The first use of Machine points the account file, Mono's
 * registry and Program Files into a fresh temporary root, makes a test certificate with openssl
 * and swaps Console.In for a reader fed by PostFromPage. Window<T> shows forms on a dedicated STA
 * thread, Eventually is the polling wait the other helpers use, and Portal starts the built portal
 * program with a seed file written into the same root. Parallel test runs are off because all of
 * this is process-wide.
 */
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilaTra.Tests
{
    /// <summary>
    /// What the tests run on: their own account file, registry machine hives and Program Files (with a throw-away
    /// proxy certificate), and page messages fed to the WebView2 stand-in's standard input.
    /// </summary>
    public static class Machine
    {
        /// <summary>
        /// Fresh for each test run; nothing here deletes it.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "milatra-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string CertificatePath = Path.Combine(Root, "pf", "JalviDex", "Certificates", "rootCert.pfx");
        private static readonly string AccountsFile = Path.Combine(Root, "accounts.json");
        /// <summary>
        /// Lines posted by PostFromPage wait here until a ReadLine on Console.In takes them, one
        /// line per call.
        /// </summary>
        private static readonly BlockingCollection<string> PageLines = new BlockingCollection<string>();

        /// <summary>
        /// Runs on the first use of Machine, which the test constructors trigger through Reset, so
        /// the variables are set before the code under test reads them.
        /// </summary>
        static Machine()
        {
            Environment.SetEnvironmentVariable("WINDOWS_ACCOUNTS_FILE", AccountsFile);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "pf"));
            Directory.CreateDirectory(Path.GetDirectoryName(CertificatePath));
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Root}/key.pem -out {Root}/cert.pem -subj /CN=MilaTraTest -days 2");
            // -legacy makes OpenSSL 3 use the older PKCS#12 encryption; the password is the one
            // the sign-in test opens the file with.
            Run("openssl", $"pkcs12 -export -legacy -in {Root}/cert.pem -inkey {Root}/key.pem -passout pass:password -out {CertificatePath}");
            // Every Windows profile has this key; Mono's registry starts without it.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings").Dispose();
            Console.SetIn(new PageReader());
        }

        /// <summary>Local accounts back to the first one: the account the tests run as.</summary>
        public static void Reset() => File.Delete(AccountsFile);

        /// <summary>A line the page posts; it reaches the newest WebView2 that is ready.</summary>
        public static void PostFromPage(WebView2 view, string message)
        {
            // Waits up to 30 seconds for this view's CoreWebView2; the line itself goes to a
            // shared queue, not to this view.
            Eventually(() => view.CoreWebView2 != null, "WebView2 ready");
            PageLines.Add(message);
        }

        /// <summary>
        /// Depth-first: the control itself if it is a WebView2, else the first one found in its
        /// children's subtrees, else null.
        /// </summary>
        public static WebView2 FindView(Control control) =>
            control as WebView2 ?? control.Controls.Cast<Control>().Select(FindView).FirstOrDefault(v => v != null);

        /// <summary>
        /// Polls every 100 ms and fails with the label once the limit passes; an exception thrown
        /// by the condition ends the wait at once.
        /// </summary>
        public static void Eventually(Func<bool> condition, string what, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, $"Timed out waiting for: {what}");
                Thread.Sleep(100);
            }
        }

        /// <summary>Sends a raw request to 127.0.0.1:port and reads the answer until the server closes.</summary>
        public static string Exchange(int port, string request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                var bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Thrown from the static constructor, this becomes a TypeInitializationException,
                // and every later use of Machine fails.
                if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments}: {error}");
            }
        }

        private class PageReader : TextReader
        {
            /// <summary>
            /// Blocks until a line is posted; Read, Peek and ReadToEnd are not overridden, so they
            /// report end of input at once.
            /// </summary>
            public override string ReadLine() => PageLines.Take();
        }
    }

    /// <summary>
    /// A form shown on the tests' one UI thread until disposed. Mono's WinForms posts every await continuation to
    /// the first UI thread, so all forms live on one thread that runs for the whole test run.
    /// </summary>
    public sealed class Window<T> : IDisposable where T : Form
    {
        private static readonly Control UiThread = StartUiThread();

        public Window(Func<T> create)
        {
            var shown = new ManualResetEventSlim();
            // Invoke returns once the form exists and Show has run on the UI thread; Shown fires
            // later, hence the wait below.
            UiThread.Invoke(new Action(() =>
            {
                Form = create();
                Form.Shown += (s, e) => shown.Set();
                Form.Show();
            }));
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), $"{typeof(T).Name} not shown");
        }

        public T Form { get; private set; }

        public WebView2 View => Machine.FindView(Form);

        public void Dispose()
        {
            UiThread.Invoke(new Action(() => Form.Close()));
        }

        /// <summary>
        /// The control is made on the new thread so Invoke on it runs there, and ready holds the
        /// caller until its handle exists. IsBackground lets the test process exit while
        /// Application.Run still loops, and UI exceptions are logged rather than shown in the
        /// default dialog.
        /// </summary>
        private static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                Application.ThreadException += (s, e) => Console.Error.WriteLine($"UI thread: {e.Exception}");
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }
    }

    /// <summary>
    /// The portal stand-in on the manager's websiteRoot, seeded with one parent (Token) and one child "kid" whose
    /// Windows usernames are given, allowed localhost and blocked blocked.example.
    /// </summary>
    public sealed class Portal : IDisposable
    {
        public const string Token = "test-token";
        public const string KidId = "7d3f9c1e-2b4a-4c6d-8e0f-1a2b3c4d5e6f";
        public static readonly string WebsiteRoot = ConfigurationManager.AppSettings["websiteRoot"];
        /// <summary>
        /// No proxy, so the tests' own calls go straight to the portal whatever proxy the machine
        /// has set.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });
        private readonly Process process;

        public Portal(params string[] kidComputerUsers)
        {
            // The names match the portal's Seed records, which it reads with web JSON defaults
            // that ignore case; with no usernames given, the child owns the Windows user "kid".
            var seed = new
            {
                accounts = new[]
                {
                    new
                    {
                        email = "parent@example.test", token = Token,
                        children = new[]
                        {
                            new { username = "kid", userId = KidId, computerUsernames = kidComputerUsers.Length > 0 ? kidComputerUsers : new[] { "kid" },
                                  whitelists = new[] { "localhost" }, blacklists = new[] { "blocked.example" } }
                        }
                    }
                }
            };
            var seedFile = Path.Combine(Machine.Root, "seed.json");
            File.WriteAllText(seedFile, JsonConvert.SerializeObject(seed));

            var portalDll = Directory.GetFiles(Path.Combine(RepositoryRoot(), "stubs", "portal", "bin"), "portal.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{portalDll}\" --urls {WebsiteRoot} --seed \"{seedFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The empty handler plus BeginOutputReadLine keeps draining the portal's output so it
            // can't stall on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            // An exited process never counts as ready, so a portal that fails to start ends in the
            // 30-second time-out.
            Machine.Eventually(() => !process.HasExited && Answers(), "portal stand-in");
        }

        private bool Answers()
        {
            try { return Recorded() != null; }
            catch (Exception) { return false; }
        }

        public JObject Recorded() => JObject.Parse(Http.GetStringAsync($"{WebsiteRoot}/api/Recorded").Result);

        /// <summary>This machine's device, signed in to the parent account with these Windows users.</summary>
        public void RegisterDevice(params string[] computerUsers)
        {
            // The device id is the one the manager computes, so the portal's entry matches the
            // manager's later requests; the token picks the seeded account, and any other token
            // gets 401, which makes EnsureSuccessStatusCode throw.
            var body = JsonConvert.SerializeObject(new { deviceId = ComputerIdentifier.GetUniqueComputerId(), name = "test-pc", computer_users = computerUsers, deviceBrand = "windows", token = Token });
            Http.PostAsync($"{WebsiteRoot}/api/SetDesktopSettings", new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            // Can run twice: the sign-in test disposes early and the using block disposes again,
            // when only the wait runs and returns at once.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }

        private static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "portal"))) directory = directory.Parent;
            return directory.FullName;
        }
    }
}
