/*
 * Borderless, non-activating window that covers one screen, is attached to the desktop through
 * Desktop.Attach, and shows scene pages in a WebView2 control. When first shown, it attaches
 * itself and then starts WebView2 asynchronously. A scene URL requested before the control is
 * ready is held and navigated to once startup finishes. Every instance awaits one static
 * environment task, so the environment is created only once. Script calls reach
 * window.WallpaperScene only after startup, and startup failures are logged and passed to
 * Program.WebViewFailed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WondersWallpaper
{
    internal class WallpaperForm : Form
    {
        public readonly Screen Display;
        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// Set only after the WebView2 settings and host mapping are in place. It gates both
        /// LoadScene and Call.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Holds just the latest URL, so a second LoadScene before startup replaces the first.
        /// </summary>
        private string pendingUrl;
        /// <summary>
        /// Static and created by whichever window reaches InitWeb first. If the task faults, every
        /// later await rethrows the same error.
        /// </summary>
        private static Task<CoreWebView2Environment> envTask;

        // Session-only paused state of this window and of its music; cleared whenever a scene is loaded.
        public bool PausedState, AudioPausedState;

        public WallpaperForm(Screen display)
        {
            Display = display;
            Text = "Wonders Wallpaper";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = display.Bounds;
            BackColor = System.Drawing.Color.Black;

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = System.Drawing.Color.Black;
            Controls.Add(web);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // NOACTIVATE stops clicks from taking focus, and TOOLWINDOW keeps the window out
                // of the taskbar and Alt+Tab.
                p.ExStyle |= 0x08000000 | 0x00000080; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                return p;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Attach();
            await InitWeb();
        }

        public void Attach()
        {
            Desktop.Attach(Handle, Display.Bounds);
            Log.Write("display " + Display.DeviceName + " " + Display.Bounds + ": " + Desktop.Mode);
        }

        // All windows share one WebView2 environment, with its user data kept in the settings folder.
        private async Task InitWeb()
        {
            try
            {
                if (envTask == null)
                {
                    // Use the loader shipped beside the program for this architecture, if present.
                    string rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64"
                        : Environment.Is64BitProcess ? "win-x64" : "win-x86";
                    string loaderDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", rid, "native");
                    // If the DLL is absent, no folder is set and the default loader lookup
                    // applies. The path is logged either way.
                    if (System.IO.File.Exists(System.IO.Path.Combine(loaderDir, "WebView2Loader.dll")))
                        CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);
                    Log.Write("WebView2 loader: " + loaderDir);

                    // Scenes play sound without any user gesture.
                    envTask = CoreWebView2Environment.CreateAsync(null,
                        System.IO.Path.Combine(Settings.Folder, "WebView2"),
                        new CoreWebView2EnvironmentOptions(
                            "--autoplay-policy=no-user-gesture-required"));
                }
                CoreWebView2Environment env = await envTask;
                await web.EnsureCoreWebView2Async(env);

                CoreWebView2 cw = web.CoreWebView2;
                cw.Settings.AreDefaultContextMenusEnabled = false;
                cw.Settings.AreDevToolsEnabled = false;
                cw.Settings.IsStatusBarEnabled = false;
                cw.Settings.IsZoomControlEnabled = false;
                cw.Settings.AreBrowserAcceleratorKeysEnabled = false;

                cw.SetVirtualHostNameToFolderMapping("scenes.wonders.local", Program.ScenesDir,
                    CoreWebView2HostResourceAccessKind.Allow);

                // Reload the page when a WebView2 process fails.
                cw.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs a)
                {
                    Log.Write("WebView2 process failed: " + a.ProcessFailedKind + "; reloading");
                    // Reload can throw if the control is already gone, so that error is ignored.
                    try { cw.Reload(); } catch { }
                };

                ready = true;
                // Navigates to a URL requested while startup was still running.
                if (pendingUrl != null)
                {
                    cw.Navigate(pendingUrl);
                    pendingUrl = null;
                }
            }
            catch (Exception e)
            {
                Log.Write("WebView2 could not start: " + e);
                Program.WebViewFailed(e);
            }
        }

        public void LoadScene(string url)
        {
            // A newly loaded scene starts playing; the paused state does not carry over.
            PausedState = AudioPausedState = false;
            // Before startup the URL is only stored, and InitWeb navigates to it later.
            if (ready) web.CoreWebView2.Navigate(url);
            else pendingUrl = url;
        }

        public void Call(string js)
        {
            if (!ready) return;
            // The js text is appended, so Call("pause()") runs "window.WallpaperScene &&
            // window.WallpaperScene.pause()". On a page without WallpaperScene this evaluates to
            // undefined instead of throwing. The task is not awaited, so only synchronous errors
            // reach this catch.
            try { web.CoreWebView2.ExecuteScriptAsync("window.WallpaperScene && window.WallpaperScene." + js); }
            catch (Exception e) { Log.Write("script: " + e.Message); }
        }
    }
}
