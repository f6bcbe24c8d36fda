// Stand-in for the Microsoft.Web.WebView2 control (the Edge-based renderer), which needs Windows and the Edge
// runtime. It renders nothing: a page set by Source is fetched with a plain HTTP GET and its status and text are
// shown; messages from the page (window.chrome.webview.postMessage) are read from standard input, one line each;
// messages to the page are shown and written to standard output.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };

        // Views whose CoreWebView2 is ready, oldest first; standard input goes to the newest one still open.
        private static readonly List<WebView2> ReadyViews = new List<WebView2>();
        private static Thread standardInputReader;

        private string shown = "";
        private Uri source;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        /// <summary>The text shown in the control: the loaded page, followed by what the host posted to it.</summary>
        public override string Text
        {
            get => shown;
            set
            {
                shown = value ?? "";
                Invalidate();
            }
        }

        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Load(value);
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                lock (ReadyViews)
                {
                    ReadyViews.Add(this);
                    if (standardInputReader == null)
                    {
                        standardInputReader = new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 page messages" };
                        standardInputReader.Start();
                    }
                }
            }
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            source = null;
            Text = htmlContent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, shown, Font, ClientRectangle, Color.Black, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        internal void AppendText(string text)
        {
            Text = Text + Environment.NewLine + text;
        }

        private async void Load(Uri uri)
        {
            string page;
            try
            {
                using (var response = await Http.GetAsync(uri))
                {
                    page = $"GET {uri}\n{(int)response.StatusCode} {response.ReasonPhrase}\n\n{await response.Content.ReadAsStringAsync()}";
                }
            }
            catch (Exception ex)
            {
                page = $"GET {uri}\nfailed: {ex.GetBaseException().Message}";
            }

            // A later navigation replaces this one.
            if (uri == source && !IsDisposed) Text = page;
        }

        private static void ReadPageMessages()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var message = line;
                    WebView2 target;
                    lock (ReadyViews) target = ReadyViews.LastOrDefault(v => !v.IsDisposed && v.IsHandleCreated);
                    target?.BeginInvoke(new Action(() => target.CoreWebView2.OnWebMessageReceived(message)));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"WebView2 stand-in: standard input closed: {ex.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (ReadyViews) ReadyViews.Remove(this);
            base.Dispose(disposing);
        }
    }
}
