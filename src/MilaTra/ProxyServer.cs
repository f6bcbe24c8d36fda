/*
 * Accepts browser connections on a loopback port and reads each request head. It then tunnels a
 * CONNECT request or forwards a plain http request, after asking navigationCallback about the URL.
 * Start runs the accept loop as a background task, and each accepted client gets its own
 * HandleClient task. That task is registered in connections so that Stop can close it. Tunnel and
 * Forward both end in Relay, which first sends the origin any bytes ReadHead read past the head
 * and then copies data both ways until one side finishes.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MilaTra
{
    /// <summary>
    /// Plain HTTP proxy on 127.0.0.1. Every requested URL goes to the navigation callback. Allowed HTTP requests are
    /// sent to the origin directly and the answer relayed; others are redirected to the parent-request page. HTTPS
    /// (CONNECT) is tunnelled as it is when allowed and refused with 403 otherwise. Nothing is decrypted, so the
    /// certificate is only kept.
    /// </summary>
    public class ProxyServer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly int port;
        private readonly string certificatePath;
        private readonly string certificatePassword;
        private readonly Func<string, ProxyServerManager.UrlCheckResult> navigationCallback;
        /// <summary>
        /// Used as a concurrent set of live clients, and the bool value is never read. HandleClient
        /// adds each client on entry and removes it in finally, so Stop closes only the connections
        /// still open.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, bool> connections = new ConcurrentDictionary<TcpClient, bool>();
        private TcpListener listener;

        public ProxyServer(int port, string certificatePath, string certificatePassword, Func<string, ProxyServerManager.UrlCheckResult> navigationCallback)
        {
            this.port = port;
            this.certificatePath = certificatePath;
            this.certificatePassword = certificatePassword;
            this.navigationCallback = navigationCallback;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Start returns as soon as the port is bound. If the port is already in use,
            // listener.Start throws to the caller before any loop runs.
            Task.Run(() => AcceptClients(listener));
        }

        /// <summary>
        /// Stops listening and closes the open connections.
        /// </summary>
        public void Stop()
        {
            listener?.Stop();
            // Closing a client makes its pending read or copy throw. HandleClient catches that,
            // logs it at Debug level and removes the client in finally.
            foreach (var client in connections.Keys) client.Close();
        }

        private async Task AcceptClients(TcpListener server)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // After listener.Stop this await throws, which is how the loop ends. Any other
                    // accept error ends it as well.
                    client = await server.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                // The task is not awaited, so one slow client never holds up accepting the next.
                // HandleClient catches its own exceptions.
                _ = Task.Run(() => HandleClient(client));
            }
        }

        private async Task HandleClient(TcpClient client)
        {
            connections[client] = true;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    // body holds bytes the client sent right after the head. For CONNECT these can
                    // be the start of its TLS handshake, and for http the start of the request
                    // body.
                    var (head, body) = await ReadHead(stream);
                    if (head == null) return;

                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var request = lines[0].Split(' ');
                    if (request.Length != 3) return;

                    if (request[0] == "CONNECT") await Tunnel(stream, request[1], body);
                    else await Forward(stream, request, lines.Skip(1), body);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Proxy connection ended: {ex.Message}");
            }
            finally
            {
                connections.TryRemove(client, out _);
            }
        }

        private async Task Tunnel(NetworkStream stream, string authority, byte[] body)
        {
            // LastIndexOf splits "example.com:8443" into host example.com and port 8443, and a
            // value with no colon gets port 443. A port that is not a number makes int.Parse
            // throw, and the client is closed without a reply.
            int colon = authority.LastIndexOf(':');
            string host = colon > 0 ? authority.Substring(0, colon) : authority;
            int originPort = colon > 0 ? int.Parse(authority.Substring(colon + 1)) : 443;

            if (navigationCallback($"https://{host}/") != ProxyServerManager.UrlCheckResult.Allowed)
            {
                await Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }

            using (var origin = new TcpClient())
            {
                await origin.ConnectAsync(host, originPort);
                // The 200 goes out only after ConnectAsync has succeeded. If the connect fails, it
                // throws and the client gets no reply.
                await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                await Relay(stream, origin.GetStream(), body);
            }
        }

        private async Task Forward(NetworkStream stream, string[] request, System.Collections.Generic.IEnumerable<string> headers, byte[] body)
        {
            string url = request[1];
            // Only absolute http URLs are forwarded. An https URL sent without CONNECT, or a
            // path-only target such as "/a", gets 400.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttp)
            {
                await Write(stream, "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }

            if (navigationCallback(url) != ProxyServerManager.UrlCheckResult.Allowed)
            {
                await Write(stream, $"HTTP/1.1 302 Found\r\nLocation: {Form1.CreateParentRequestForUrl(url)}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }

            // The origin gets the path form of the request and closes the connection after its answer.
            var head = new StringBuilder($"{request[0]} {uri.PathAndQuery} {request[2]}\r\n");
            // Drops empty lines and the client's Proxy-* headers, such as "Proxy-Connection:
            // keep-alive", which are meant for this proxy. It also drops the client's Connection
            // header, because a single "Connection: close" is appended below.
            foreach (var header in headers.Where(h => h.Length > 0
                                                      && !h.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                                                      && !h.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)))
            {
                head.Append(header).Append("\r\n");
            }
            head.Append("Connection: close\r\n\r\n");

            using (var origin = new TcpClient())
            {
                // uri.Port is 80 when the URL names no port.
                await origin.ConnectAsync(uri.DnsSafeHost, uri.Port);
                var originStream = origin.GetStream();
                await Write(originStream, head.ToString());
                // Only the head was rewritten. The rest of the request body, and everything the
                // origin sends back, passes through Relay unchanged.
                await Relay(stream, originStream, body);
            }
        }

        /// <summary>
        /// Copies both ways until either side closes.
        /// </summary>
        private static async Task Relay(NetworkStream client, NetworkStream origin, byte[] alreadyRead)
        {
            // These bytes must reach the origin before the copy loops start, or later bytes from
            // the client would overtake them. An empty array writes nothing.
            await origin.WriteAsync(alreadyRead, 0, alreadyRead.Length);
            // WhenAny finishes as soon as one direction ends. The other copy then fails when the
            // callers' using blocks dispose both sockets.
            await Task.WhenAny(client.CopyToAsync(origin), origin.CopyToAsync(client));
        }

        private static Task Write(Stream stream, string text)
        {
            // ASCII encoding turns any character above 127 into '?'. That includes characters in a
            // Location URL built for a 302.
            var bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads up to the blank line that ends the request head. Gives the head without it and the bytes read
        /// past it, or a null head when the client closes first or sends more than 64 KB of head.
        /// </summary>
        private static async Task<(string head, byte[] body)> ReadHead(NetworkStream stream)
        {
            var received = new MemoryStream();
            var chunk = new byte[8192];
            // The limit is checked before each read, so up to 65536 + 8191 bytes can be buffered
            // before the method returns a null head.
            while (received.Length < 65536)
            {
                int count = await stream.ReadAsync(chunk, 0, chunk.Length);
                if (count == 0) break;
                received.Write(chunk, 0, count);

                // The whole buffer is scanned again after each chunk, so a blank line split across
                // two reads is still found.
                var data = received.ToArray();
                for (int i = 3; i < data.Length; i++)
                {
                    // For "GET / HTTP/1.1\r\nHost: a\r\n\r\nxyz", i stops at the last '\n' (index
                    // 27). The head is the first i-3 = 24 bytes, ending at "Host: a", and body is
                    // "xyz".
                    if (data[i - 3] == '\r' && data[i - 2] == '\n' && data[i - 1] == '\r' && data[i] == '\n')
                        return (Encoding.ASCII.GetString(data, 0, i - 3), data.Skip(i + 1).ToArray());
                }
            }
            // Also reached when the client closes the connection before sending the blank line.
            return (null, null);
        }
    }
}
