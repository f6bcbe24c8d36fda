/*
 * Runs end-to-end and rule tests against the filtering proxy on port 8000. ChildAccountManager is
 * an xUnit class fixture: it resets the machine, sets up a portal account "kid" for the current
 * Windows user name and registers a device under that name, opens Form1 and waits until the proxy
 * answers. On disposal it shuts the form down on its own thread and waits for the port to go
 * quiet. Origin is a loopback server behind the proxy that echoes each request line, so a test can
 * see exactly what reached it. ProxyRuleTests reach private members by reflection to check rule
 * order, stale-proxy cleanup, start and stop, and the connection-settings blob.
 */
using DalvaLor;
using MelteTia.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static MilaTra.ProxyServerManager;

namespace MilaTra.Tests
{
    /// <summary>
    /// The manager started on a child's Windows account, browsing through its filtering proxy on 127.0.0.1:8000,
    /// with a local origin server behind it.
    /// </summary>
    public sealed class ChildAccountManager : IDisposable
    {
        /// <summary>
        /// Public so the test class, which only receives the fixture, can learn the origin's port.
        /// </summary>
        public readonly Origin Origin = new Origin();
        private readonly Portal portal;
        private readonly Window<Form1> window;

        public ChildAccountManager()
        {
            Machine.Reset();
            portal = new Portal("kid", Environment.UserName);
            portal.RegisterDevice(Environment.UserName);
            window = new Window<Form1>(() => new Form1());
            // Construction does not return until something answers on port 8000, so no test races
            // the proxy's start-up.
            Machine.Eventually(() => WindowsProxy.IsProxyAlive(8000, 200), "filtering proxy");
        }

        public void Dispose()
        {
            // Shutdown is invoked on the form's own thread, and the proxy must be seen stopped
            // before the window, portal and origin are disposed.
            window.Form.Invoke(new Action(window.Form.Shutdown));
            Machine.Eventually(() => !WindowsProxy.IsProxyAlive(8000, 200), "proxy stopped");
            window.Dispose();
            portal.Dispose();
            Origin.Dispose();
        }
    }

    /// <summary>Answers every request with the request line it got.</summary>
    public sealed class Origin : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, read back through Port.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public Origin()
        {
            listener.Start();
            // Serve runs in the background; the listener is already started, so connections made
            // before the first accept still wait in its queue.
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                // Once Dispose stops the listener, the pending accept throws and the loop ends
                // here.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (client)
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    // Only the request line is echoed, e.g. "GET /lesson HTTP/1.1" gives the body
                    // "origin saw GET /lesson HTTP/1.1".
                    var body = "origin saw " + reader.ReadLine();
                    // Headers are drained up to the blank line, or to end of stream where ReadLine
                    // gives null, before answering.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    // body.Length is a valid byte count because ASCII has one byte per character;
                    // Connection: close plus the using lets a reader's ReadToEnd finish.
                    var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
                    client.GetStream().Write(answer, 0, answer.Length);
                }
            }
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// xUnit builds one ChildAccountManager for all tests in this class, so the proxy starts once.
    /// </summary>
    public class ChildAccountProxyTests : IClassFixture<ChildAccountManager>
    {
        private readonly Origin origin;

        public ChildAccountProxyTests(ChildAccountManager manager)
        {
            origin = manager.Origin;
        }

        [Fact]
        public async Task AllowedSiteIsRelayed_BlockedAndUnlistedSitesGoToTheParentRequestPage()
        {
            // The request line carries the absolute URL a client sends to a proxy; the check below
            // shows the origin received only the path "/lesson".
            var allowed = Machine.Exchange(8000, $"GET http://localhost:{origin.Port}/lesson HTTP/1.1\r\nHost: localhost\r\nProxy-Connection: keep-alive\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", allowed);
            Assert.EndsWith("origin saw GET /lesson HTTP/1.1", allowed);

            // The portal page is fetched directly, because the system proxy now points at the
            // filter under test.
            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                // A blocked site and an unlisted site are expected to take the same redirect to
                // the portal.
                foreach (var url in new[] { "http://blocked.example/video", "http://unlisted.example/" })
                {
                    var answer = Machine.Exchange(8000, $"GET {url} HTTP/1.1\r\nHost: x\r\n\r\n");
                    Assert.StartsWith("HTTP/1.1 302", answer);
                    // \S+ stops at the CR ending the Location header line.
                    var location = Regex.Match(answer, @"Location: (\S+)").Groups[1].Value;
                    Assert.StartsWith($"{Portal.WebsiteRoot}/Allow?xd=", location);
                    Assert.Contains($"asks to visit <b>{url}</b>", await http.GetStringAsync(location));
                }
            }

            // While running, the current user's Internet Settings point at the filter.
            using (var settings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                Assert.Equal("127.0.0.1:8000", settings.GetValue("ProxyServer"));
            }
        }

        [Fact]
        public void HttpsConnectIsTunnelledWhenAllowedAndRefusedOtherwise()
        {
            // A raw socket is used because after the 200 reply the same connection carries the
            // tunnelled bytes.
            using (var client = new TcpClient("127.0.0.1", 8000))
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                Write(stream, $"CONNECT localhost:{origin.Port} HTTP/1.1\r\nHost: localhost:{origin.Port}\r\n\r\n");
                Assert.Equal("HTTP/1.1 200 Connection established", reader.ReadLine());
                // The empty line ends the proxy's reply; everything after it comes from the
                // origin.
                Assert.Equal("", reader.ReadLine());

                // Plain HTTP goes through the tunnel because Origin does not speak TLS.
                Write(stream, "GET /secure HTTP/1.1\r\nHost: localhost\r\n\r\n");
                // ReadToEnd returns once the origin closes the connection.
                Assert.EndsWith("origin saw GET /secure HTTP/1.1", reader.ReadToEnd());
            }

            // A refused CONNECT gets 403 rather than the portal redirect plain HTTP gets.
            Assert.StartsWith("HTTP/1.1 403 Forbidden", Machine.Exchange(8000, "CONNECT blocked.example:443 HTTP/1.1\r\nHost: blocked.example:443\r\n\r\n"));
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    public class ProxyRuleTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so the reset runs before each one.
        /// </summary>
        public ProxyRuleTests()
        {
            Machine.Reset();
        }

        [Fact]
        public void Manager_SupportDomainsBeforeSettings_AllowListBeforeBlockList_WwwPrefixIgnored()
        {
            var manager = new ProxyServerManager();
            // navigationCallback is the private function the manager classifies URLs with.
            var check = (Func<string, UrlCheckResult>)typeof(ProxyServerManager)
                .GetField("navigationCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);

            // Before any settings arrive, login.live.com is allowed while an ordinary site and an
            // empty string are NotFound.
            Assert.Equal(UrlCheckResult.Allowed, check("https://login.live.com/"));
            Assert.Equal(UrlCheckResult.NotFound, check("http://example.org/"));
            Assert.Equal(UrlCheckResult.NotFound, check(""));

            var settings = new AllUserSettings
            {
                whitelists = new List<Whitelist> { new Whitelist { Url = "both.example" } },
                blacklists = new List<Blacklist> { new Blacklist { Url = "both.example" }, new Blacklist { Url = "games.example" } }
            };
            typeof(ProxyServerManager).GetMethod("UpdateUserSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { settings });

            // both.example sits in both lists and comes out Allowed, so the allow list is checked
            // first.
            Assert.Equal(UrlCheckResult.Allowed, check("http://both.example/"));
            Assert.Equal(UrlCheckResult.Blocked, check("http://www.games.example/play"));
            // A different subdomain does not match games.example, so it is NotFound, not Blocked.
            Assert.Equal(UrlCheckResult.NotFound, check("http://level.games.example/"));
            // Once settings are loaded, the earlier support-domain allowance no longer applies.
            Assert.Equal(UrlCheckResult.NotFound, check("https://login.live.com/"));
        }

        [Fact]
        public void CleanupStaleProxy_RemovesAConfiguredProxyOnlyWhenNothingAnswersOnItsPort()
        {
            // An open listener makes the port answer, as a running proxy would.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            WindowsProxy.CreateProxySettings(port);

            WindowsProxy.CleanupStaleProxy(port);
            // Something answers on the port, so cleanup leaves the setting.
            Assert.True(WindowsProxy.IsProxyConfigured(port));

            listener.Stop();
            WindowsProxy.CleanupStaleProxy(port);
            // With nothing answering, the same call removes it.
            Assert.False(WindowsProxy.IsProxyConfigured(port));

            // The user's own proxy on another host, on the same port, is not ours to remove.
            WindowsProxy.SetSystemProxy($"proxy.example:{port}");
            // The host is not ours, so cleanup must leave the entry.
            WindowsProxy.CleanupStaleProxy(port);
            using (var settings = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                Assert.Equal($"proxy.example:{port}", settings.GetValue("ProxyServer"));
            }
            // Removes the entry this test wrote to the user's registry.
            WindowsProxy.RemoveSystemProxy();
        }

        [Fact]
        public async Task Helper_SecondStartWhileRunningKeepsTheFirst_StopClearsTheSystemProxy()
        {
            // Picks a free port, then releases it so StartProxyServer can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // A failed start, here for want of the certificate, leaves no system proxy on its port.
            Environment.SetEnvironmentVariable("ProgramW6432", Machine.Root);
            // Pointing ProgramW6432 at Machine.Root makes the start throw FileNotFoundException;
            // the finally removes the variable from the process even if the assertion fails.
            try { await Assert.ThrowsAsync<FileNotFoundException>(() => ProxyServerWrapper.StartProxyServer(url => true, port)); }
            finally { Environment.SetEnvironmentVariable("ProgramW6432", null); }
            Assert.False(WindowsProxy.IsProxyConfigured(port));

            await ProxyServerWrapper.StartProxyServer(url => true, port);
            var first = ProxyServerWrapper.GetProxyManager();
            // A second start while running returns without replacing the manager.
            await ProxyServerWrapper.StartProxyServer(url => true, port);
            Assert.Same(first, ProxyServerWrapper.GetProxyManager());
            Assert.True(WindowsProxy.IsProxyConfigured(port) && WindowsProxy.IsProxyAlive(port));

            // Stopping must close the port and remove the system proxy setting.
            await ProxyServerWrapper.StopProxyServer();
            Assert.False(ProxyServerWrapper.IsRunning());
            Assert.False(WindowsProxy.IsProxyAlive(port, 500));
            Assert.False(WindowsProxy.IsProxyConfigured(port));
        }

        [Fact]
        public void ChildAccountConnectionSettings_HoldVersionCounterFlagsThenTheProxy()
        {
            // CreateProxyConnectionSettings is private and static, so it is invoked with a null
            // target.
            var create = typeof(CysaRia.ProxyManager).GetMethod("CreateProxyConnectionSettings", BindingFlags.NonPublic | BindingFlags.Static);
            var blob = (byte[])create.Invoke(null, new object[] { "127.0.0.1:8000" });

            Assert.Equal(new[] { 0x46, 0, 3, 14 }, new[] { 0, 4, 8, 12 }.Select(offset => BitConverter.ToInt32(blob, offset)));
            Assert.Equal("127.0.0.1:8000", Encoding.ASCII.GetString(blob, 16, 14));
        }
    }
}
