/*
 * Only one instance runs, held by a named mutex for the whole life of the tray application. Main
 * wires up logging for UI-thread and unhandled exceptions and checks that the Scenes folder sits
 * beside the executable. It then runs a TrayApp message loop until that context exits.
 * WebViewFailed reports a scene start failure at most once per run, and offers a download page
 * when the runtime is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WondersWallpaper
{
    internal static class Program
    {
        public static readonly string ScenesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scenes");

        [STAThread]
        private static void Main()
        {
            // One copy is enough. A scene behind the desktop can only meaningfully be one of these.
            bool first;
            // The using block spans Application.Run, so the mutex is owned until the app quits; a
            // second launch gets first == false and exits silently.
            using (var mutex = new Mutex(true, @"Local\WondersWallpaper", out first))
            {
                if (!first) return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // With a ThreadException handler attached, WinForms logs UI-thread exceptions here
                // instead of showing its default error dialog, and keeps running.
                Application.ThreadException += (s, e) => Log.Write("error: " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("fatal: " + e.ExceptionObject);
                Log.Write("start " + Application.ProductVersion + " on " + Environment.OSVersion + (Environment.Is64BitProcess ? " (64-bit)" : ""));

                // The folder is resolved against the executable's directory rather than the
                // working directory, so launching from a shortcut elsewhere still finds it.
                if (!Directory.Exists(ScenesDir))
                {
                    MessageBox.Show("The Scenes folder is missing. Keep WondersWallpaper.exe inside the folder it came in,"
                        + " next to its Scenes folder.", "Wonders Wallpaper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Application.Run(new TrayApp());
            }
        }

        // The scenes are shown with the WebView2 runtime, which is not shipped with the app:
        // if it is missing, Microsoft's download page is offered.
        private static bool failureShown;
        public static void WebViewFailed(Exception ex)
        {
            // The flag is set before any dialog appears, so every later call returns at once,
            // whatever its exception.
            if (failureShown) return;
            failureShown = true;
            if (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(
                    "Wonders Wallpaper shows its scenes with Microsoft Edge WebView2, which isn't installed on this PC.\n\n"
                    + "Open Microsoft's download page for it now?", "Wonders Wallpaper",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            }
            else
            {
                MessageBox.Show("The scene could not start: " + ex.Message,
                    "Wonders Wallpaper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
