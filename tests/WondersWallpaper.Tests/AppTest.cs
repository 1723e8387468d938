using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// One program per process: the tests share the desktop stand-in, the settings folder and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WondersWallpaper.Tests
{
    // Every test starts with an empty settings folder of its own, never the user's, and reads what the
    // scene windows were told from the WebView2 stand-in's output.
    public abstract class AppTest : IDisposable
    {
        protected const string Wallpaper = "/tmp/wonders-wallpaper-tests.jpg";
        protected const string Address = "https://scenes.wonders.local/";
        protected readonly StringWriter Output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private TrayApp app;

        static AppTest()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "wonders-wallpaper-tests-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("USER32_WALLPAPER", Wallpaper);
        }

        protected AppTest()
        {
            Directory.CreateDirectory(Settings.Folder);
            foreach (var file in Directory.GetFiles(Settings.Folder)) File.Delete(file);
            Environment.SetEnvironmentVariable("USER32_FOREGROUND", ForegroundFile);
            Environment.SetEnvironmentVariable("USER32_SHELL", null);
            Console.SetOut(Output);
        }

        public void Dispose()
        {
            if (app != null) Click(app, "Quit Wonders Wallpaper");
            Console.SetOut(console);
        }

        protected static string SettingsFile { get { return Path.Combine(Settings.Folder, "settings.txt"); } }
        protected static string LogFile { get { return Path.Combine(Settings.Folder, "log.txt"); } }
        protected static string ForegroundFile { get { return Path.Combine(Settings.Folder, "foreground.txt"); } }

        // Makes a window of that class, rectangle and state the foreground window, for the desktop stand-in.
        protected static void Foreground(string cls, System.Drawing.Rectangle r, string state)
        {
            File.WriteAllText(ForegroundFile, cls + " " + r.Left + " " + r.Top + " " + r.Right + " " + r.Bottom + " " + state);
        }

        private protected static void Saved(Action<Settings> change)
        {
            var s = new Settings();
            change(s);
            s.Save();
        }

        private protected TrayApp Start()
        {
            app = new TrayApp();
            Pump(100);
            return app;
        }

        protected static void Pump(int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
        }

        protected static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private protected static List<WallpaperForm> Forms(TrayApp app) { return Field<List<WallpaperForm>>(app, "forms"); }

        private protected static string Source(WallpaperForm form) { return Field<WebView2>(form, "web").CoreWebView2.Source; }

        // How many times the scene windows were sent this call.
        protected int Sent(string call)
        {
            return Regex.Matches(Output.ToString(), "WallpaperScene\\." + Regex.Escape(call) + "$", RegexOptions.Multiline).Count;
        }

        // Opens the tray menu, which builds it as Opening does, and clicks the item at the path.
        private protected static void Click(TrayApp app, params string[] path)
        {
            typeof(TrayApp).GetMethod("BuildMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
            ToolStripItemCollection items = Field<ContextMenuStrip>(app, "menu").Items;
            ToolStripMenuItem item = null;
            foreach (var text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems;
            }
            item.PerformClick();
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int close(int fd);

        // What the desktop stand-in prints to standard error while act runs.
        protected static string StandardError(Action act)
        {
            string path = Path.Combine(Settings.Folder, "stderr.txt");
            int saved = dup(2), file = open(path, 0x241, 0x1B6); // O_WRONLY | O_CREAT | O_TRUNC, 0666
            dup2(file, 2);
            close(file);
            try { act(); }
            finally { dup2(saved, 2); close(saved); }
            return File.ReadAllText(path);
        }
    }
}
