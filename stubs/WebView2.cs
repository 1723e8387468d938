// Stand-in for the WebView2 package and its Edge runtime, built instead of them when the build is not on Windows.
// It renders nothing: it resolves each address to its file, prints each navigation and script, and paints them as text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        // There is no browser process to pass the arguments to.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        // There is no loader DLL here.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Returns an environment even when no runtime is installed, unlike the real call,
            // which fails with WebView2RuntimeNotFoundException; only the user data folder
            // argument is used.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Control view;

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        internal string LastScript { get; private set; }

        /// <summary>
        /// Never raised in this stub, while the real control raises it when its browser or renderer
        /// process fails.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here, while the real mapping applies it to what pages may
            // load.
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            Source = uri;
            string folder, file = null;
            Uri u;
            if (Uri.TryCreate(uri, UriKind.Absolute, out u) && u.Scheme == "https" && folders.TryGetValue(u.Host, out folder))
                file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
            Console.WriteLine("navigate: " + uri + (file == null ? " (no mapped folder)"
                : File.Exists(file) ? " -> " + file : " (no such file: " + file + ")"));
            view.Invalidate();
        }

        public void Reload() { Navigate(Source); }

        // There is no script engine: the script is printed and kept, and its result is null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script: " + javaScript);
            LastScript = javaScript;
            view.Invalidate();
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The given environment is ignored.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // What the page was told, as text, in place of the page.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Source + "\n" + CoreWebView2.LastScript, Font,
                ClientRectangle, Color.White, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
