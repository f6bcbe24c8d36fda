// Stand-in for Microsoft.Web.WebView2.Core (see WebView2.cs): the browser core object, its environment, settings
// and the event argument types the manager uses.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>Completes later on the caller's thread, as the browser's start-up does.</summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // In this stub, CreateAsync ignores both folders and never fails. The WebView2
            // library's version throws when no WebView2 runtime is installed.
            await Task.Yield();
            return new CoreWebView2Environment();
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>Never raised: no page runs here, so none asks for a device.</summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void PostWebMessageAsString(string webMessageAsString)
        {
            view.AppendText(webMessageAsString);
            Console.WriteLine(webMessageAsString);
        }

        /// <summary>Nothing is rendered, so no page loads the mapped folder's files.</summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
        }

        internal void OnWebMessageReceived(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }
    }
}
