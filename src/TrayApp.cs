/*
 * Settings are loaded, a tray icon with a rebuilt-on-open menu is created, and one WallpaperForm
 * per display is opened, the primary screen first. Each form loads a scene URL built from the
 * settings, and only the first form gets music. Menu actions change settings, save them, and then
 * either push a script call to the forms or reload them all. One timer checks for covering windows
 * every second and another sends an audio tick to the first form every half second. An Explorer
 * restart or a display change throws all the forms away and creates them again. Quit undoes all of
 * it and repaints the wallpaper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WondersWallpaper
{
    // Tray icon, the settings menu, and the one window per screen.
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// The id is stored in settings and becomes the URL path segment; the array order is the
        /// "Next scene" cycle, and Scenes[0] is the fallback.
        /// </summary>
        private static readonly (string id, string name)[] Scenes = {
            ("taj-mahal", "Taj Mahal"), ("great-wall", "Great Wall of China"), ("petra", "Petra"),
            ("colosseum", "Colosseum"), ("chichen-itza", "Chichén Itzá"), ("machu-picchu", "Machu Picchu"),
            ("christ-the-redeemer", "Christ the Redeemer"), ("venice", "Venice"), ("ha-long-bay", "Ha Long Bay"),
            ("yosemite", "Yosemite Valley"), ("angkor-wat", "Angkor Wat"), ("koi-pond", "Koi Pond"),
            ("lighthouse-storm", "Lighthouse in a Storm"),
        };
        /// <summary>
        /// Hours are fractional and are passed to the page unchanged; the menu matches the stored
        /// hour within 0.01.
        /// </summary>
        private static readonly (string name, double hour)[] Times = {
            ("Dawn", 6.2), ("Morning", 9.0), ("Noon", 12.5), ("Golden hour", 17.3), ("Dusk", 18.9), ("Night", 22.5),
        };
        /// <summary>
        /// A volume at or below 0.001 counts as silent in Url and SetVolume.
        /// </summary>
        private static readonly (string name, double volume)[] Volumes = {
            ("Off", 0.0), ("Quiet", 0.2), ("Medium", 0.4), ("Loud", 0.7),
        };

        private readonly Settings settings;
        private readonly NotifyIcon icon;
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly List<WallpaperForm> forms = new List<WallpaperForm>();
        /// <summary>
        /// These are Windows Forms timers, so their ticks run on the UI thread and can call into
        /// the forms directly.
        /// </summary>
        private readonly Timer coverTimer = new Timer { Interval = 1000 };
        private readonly Timer audioTimer = new Timer { Interval = 500 };
        private readonly ExplorerWatcher watcher;
        private Font titleFont;

        public TrayApp()
        {
            // True the first time it runs: no settings.txt yet. This only decides whether to show the welcome tip.
            bool firstRun = !System.IO.File.Exists(System.IO.Path.Combine(Settings.Folder, "settings.txt"));
            settings = Settings.Load();
            // A stored id missing from Scenes falls back to the first scene, which lets BuildMenu
            // and SetScene call First() without a miss.
            if (Array.FindIndex(Scenes, s => s.id == settings.Scene) < 0) settings.Scene = Scenes[0].id;

            // Rebuilding on every open keeps the check marks and the Start with Windows state
            // current; the handler also clears Cancel, so the open goes ahead.
            menu.Opening += (s, e) => { BuildMenu(); e.Cancel = false; };
            BuildMenu();

            icon = new NotifyIcon
            {
                Icon = TrayIcon(), Text = "Wonders Wallpaper",
                ContextMenuStrip = menu, Visible = true,
            };
            // Right-click is for the menu; a left-click on a notification area
            // icon does nothing at all, so it used to look broken. Open the same
            // menu there, so that any click leads somewhere. ShowContextMenu is a
            // private method of NotifyIcon, so it is called by reflection.
            icon.MouseUp += (s, e) =>
            {
                // If reflection finds no such method, the ?. leaves a left-click doing nothing
                // rather than throwing.
                if (e.Button != MouseButtons.Left) return;
                typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.Invoke(icon, null);
            };

            CreateWindows();

            coverTimer.Tick += (s, e) => CheckCovered();
            coverTimer.Start();

            // Only forms[0] is ticked, matching Url, which gives audio only to the first form.
            audioTimer.Tick += (s, e) => { if (forms.Count > 0) forms[0].Call("audioTick()"); };
            audioTimer.Start();

            // On the taskbar-recreated broadcast every window is rebuilt, because the desktop host
            // windows it was attached to are gone.
            watcher = new ExplorerWatcher(() => { Log.Write("Explorer restarted: placing the scenes again"); RebuildWindows(); });
            SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;

            if (firstRun)
            {
                // Saving now writes the settings file, so the next start is not a first run and
                // shows no tip.
                settings.Save();
                icon.ShowBalloonTip(8000, "Wonders Wallpaper is running",
                    "Click its icon in the taskbar corner to choose a scene, the time of day and the music.",
                    ToolTipIcon.Info);
            }
        }

        private void OnDisplaysChanged(object sender, EventArgs e)
        {
            // Displays arriving a moment late should not end up without a scene.
            Log.Write("displays changed");
            RebuildWindows();
        }

        private void CreateWindows()
        {
            // Ordering by Primary descending puts the primary screen first, since true sorts above
            // false, so the form with music lands there; Take(1) keeps only it.
            var screens = Screen.AllScreens.OrderByDescending(s => s.Primary).ToList();
            if (!settings.AllDisplays) screens = screens.Take(1).ToList();
            foreach (var scr in screens)
            {
                var form = new WallpaperForm(scr);
                forms.Add(form);
                form.Show();
            }
            // Scenes load only after every form is shown.
            LoadAll();
        }

        private void RebuildWindows()
        {
            // The old forms are closed and disposed, then new ones are made from the current
            // Screen.AllScreens.
            foreach (var f in forms) { f.Close(); f.Dispose(); }
            forms.Clear();
            CreateWindows();
        }

        // The page reads its settings from its own URL. Only the first display makes any noise.
        private string Url(bool withMusic)
        {
            var ci = CultureInfo.InvariantCulture;
            // -1 tells the page to follow the clock, the same value that "Follow my clock" sends
            // with setHour(-1).
            double hour = settings.FollowClock ? -1 : settings.Hour;
            // Take the first form at volume 0.2: it gets audio=1&vol=0.2, while the others get
            // audio=0. The invariant culture keeps "0.2" from becoming "0,2".
            bool audible = withMusic && settings.Volume > 0.001;
            return "https://scenes.wonders.local/" + settings.Scene +
                "/scene.html?mode=live&fps=" + settings.Fps + "&speed=1&hour=" + hour.ToString(ci) +
                "&audio=" + (audible ? "1" : "0") + "&vol=" + settings.Volume.ToString(ci);
        }

        private void LoadAll()
        {
            for (int i = 0; i < forms.Count; i++) forms[i].LoadScene(Url(i == 0));
        }

        private void CallAll(string js)
        {
            foreach (var f in forms) f.Call(js);
        }

        private void CheckCovered()
        {
            foreach (var f in forms)
            {
                // A manual pause always wins; otherwise each form is checked against its own
                // display's bounds.
                bool want = settings.Paused || (settings.PauseWhenCovered && Desktop.IsScreenCovered(f.Display.Bounds));
                // Comparing with the stored state means a script call goes out only on a change,
                // not on every one-second tick.
                if (want != f.PausedState)
                {
                    f.PausedState = want;          // only send it when it changes
                    f.Call("setPaused(" + (want ? "true" : "false") + ")");
                }
                // Audio follows only the manual pause, not covering, and only on the first
                // window; it is sent when that pause changes, even while the screen stays covered.
                if (forms.IndexOf(f) == 0 && settings.Paused != f.AudioPausedState)
                {
                    f.AudioPausedState = settings.Paused;
                    f.Call("setAudioPaused(" + (settings.Paused ? "true" : "false") + ")");
                }
            }
        }

        private void BuildMenu()
        {
            // The old items are disposed with their submenus; the title's bold font is made once.
            foreach (var old in menu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
            // The items were copied with ToArray before disposal, so the loop never walked the
            // collection it was changing.
            menu.Items.Clear();
            // The constructor guarantees settings.Scene is in Scenes, so First() finds it.
            var current = Scenes.First(s => s.id == settings.Scene);
            // This disabled title names the current scene; its bold font is created on the first
            // build and reused afterwards.
            menu.Items.Add(new ToolStripMenuItem(current.name) { Enabled = false, Font = titleFont ?? (titleFont = new Font(menu.Font, FontStyle.Bold)) });
            menu.Items.Add(Item("Next scene", false, () =>
            {
                int i = Array.FindIndex(Scenes, s => s.id == settings.Scene);
                // The modulo wraps: from the last index, 12, (12 + 1) % 13 gives 0, back to the
                // first scene.
                SetScene(Scenes[(i + 1) % Scenes.Length].id);
            }));

            var scenesMenu = new ToolStripMenuItem("Choose a scene");
            foreach (var sc in Scenes)
            {
                var id = sc.id;
                scenesMenu.DropDownItems.Add(Item(sc.name, sc.id == settings.Scene, () => SetScene(id)));
            }
            menu.Items.Add(scenesMenu);
            menu.Items.Add(new ToolStripSeparator());

            var timeMenu = new ToolStripMenuItem("Time of day");
            timeMenu.DropDownItems.Add(Item("Follow my clock", settings.FollowClock, () =>
            {
                // No reload is needed: every form is told to follow the clock through the script
                // call.
                settings.FollowClock = true; settings.Save(); CallAll("setHour(-1)");
            }));
            timeMenu.DropDownItems.Add(new ToolStripSeparator());
            foreach (var t in Times)
            {
                var hour = t.hour;
                // A preset is checked only when the clock is not followed; for example, Hour 17.3
                // checks "Golden hour".
                timeMenu.DropDownItems.Add(Item(t.name, !settings.FollowClock && Math.Abs(settings.Hour - hour) < 0.01, () =>
                {
                    settings.FollowClock = false; settings.Hour = hour; settings.Save();
                    CallAll("setHour(" + hour.ToString(CultureInfo.InvariantCulture) + ")");
                }));
            }
            menu.Items.Add(timeMenu);

            var musicMenu = new ToolStripMenuItem("Music");
            foreach (var v in Volumes)
            {
                var vol = v.volume;
                musicMenu.DropDownItems.Add(Item(v.name, Math.Abs(settings.Volume - vol) < 0.01, () => SetVolume(vol)));
            }
            menu.Items.Add(musicMenu);

            var smoothMenu = new ToolStripMenuItem("Smoothness");
            // Only exactly 30 or 60 gets a check mark; any other stored value leaves both
            // unchecked.
            smoothMenu.DropDownItems.Add(Item("30 frames a second (saves power)", settings.Fps == 30, () => SetFps(30)));
            smoothMenu.DropDownItems.Add(Item("60 frames a second", settings.Fps == 60, () => SetFps(60)));
            menu.Items.Add(smoothMenu);

            menu.Items.Add(new ToolStripSeparator());
            // This item appears only with more than one screen; toggling it rebuilds the windows
            // so the new display count takes effect.
            if (Screen.AllScreens.Length > 1)
                menu.Items.Add(Item("Show on all displays", settings.AllDisplays, () => { settings.AllDisplays = !settings.AllDisplays; settings.Save(); RebuildWindows(); }));
            // A change here takes effect at the next cover-timer tick.
            menu.Items.Add(Item("Pause when a window covers it", settings.PauseWhenCovered, () => { settings.PauseWhenCovered = !settings.PauseWhenCovered; settings.Save(); }));
            // CheckCovered is called at once so the pause reaches the forms, and the first form's
            // audio, without waiting up to a second.
            menu.Items.Add(Item(settings.Paused ? "Resume" : "Pause", false, () => { settings.Paused = !settings.Paused; CheckCovered(); }));

            // If reading the startup setting throws, it is shown as off; the click writes the
            // opposite of what was read when the menu was built.
            bool startup = false; try { startup = Settings.StartWithWindows; } catch { }
            menu.Items.Add(Item("Start with Windows", startup, () =>
            {
                try { Settings.StartWithWindows = !startup; } catch (Exception ex) { Log.Write("startup: " + ex.Message); }
            }));

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Quit Wonders Wallpaper", false, Quit));
        }

        private static ToolStripMenuItem Item(string text, bool check, Action act)
        {
            // Each menu action is wrapped in a Click handler, so callers pass only the text, the
            // check state and the action.
            var it = new ToolStripMenuItem(text) { Checked = check };
            it.Click += (s, e) => act();
            return it;
        }

        private void SetScene(string id)
        {
            settings.Scene = id; settings.Save();
            LoadAll();
            icon.Text = "Wonders Wallpaper: " + Scenes.First(s => s.id == id).name;
        }

        private void SetFps(int fps)
        {
            settings.Fps = fps; settings.Save();
            CallAll("setFPS(" + fps + ")");
        }

        private void SetVolume(double v)
        {
            // From Off to Quiet, wasSilent is true and nowSilent is false, so every scene reloads
            // to change the URL's audio flag; from Quiet to Loud, only setVolume(0.7) reaches the
            // first form.
            bool wasSilent = settings.Volume <= 0.001, nowSilent = v <= 0.001;
            settings.Volume = v; settings.Save();
            if (wasSilent != nowSilent) { LoadAll(); return; }
            if (forms.Count > 0) forms[0].Call("setVolume(" + v.ToString(CultureInfo.InvariantCulture) + ")");
        }

        private void Quit()
        {
            // The timers stop first so no tick calls into a closed form, and the static
            // SystemEvents handler is removed before the forms are torn down.
            coverTimer.Stop(); audioTimer.Stop();
            SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
            icon.Visible = false;
            foreach (var f in forms) { f.Close(); f.Dispose(); }
            forms.Clear();
            // The wallpaper is repainted after the forms close, and ExitThread then ends
            // Application.Run in Main.
            Desktop.RestoreWallpaper();
            Log.Write("quit");
            ExitThread();
        }

        // ----- notification-area icon, drawn here so the app needs no .ico files -----

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr h);

        private static Icon TrayIcon()
        {
            // The icon is drawn on a 16-unit grid scaled by k; at a small-icon size of 32, k is 2.
            int size = Math.Max(16, SystemInformation.SmallIconSize.Width);
            using (var bmp = new Bitmap(size, size))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float k = size / 16f;
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Four 90-degree arcs with a 3-unit radius make a rounded square background.
                    float r = 3f * k;
                    path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                    path.AddArc(size - r * 2, 0, r * 2, r * 2, 270, 90);
                    path.AddArc(size - r * 2, size - r * 2, r * 2, r * 2, 0, 90);
                    path.AddArc(0, size - r * 2, r * 2, r * 2, 90, 90);
                    path.CloseFigure();
                    using (var bg = new SolidBrush(Color.FromArgb(47, 111, 196))) g.FillPath(bg, path);
                }
                // Antialiasing is turned off for the rectangles so their edges stay sharp.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                using (var sun = new SolidBrush(Color.FromArgb(255, 210, 122)))
                    g.FillRectangle(sun, 10 * k, 3 * k, 3 * k, 3 * k);
                using (var wave = new SolidBrush(Color.FromArgb(242, 237, 226)))
                {
                    // Three bars, each narrower and higher than the last, are stacked from the
                    // bottom up.
                    g.FillRectangle(wave, 2 * k, 11 * k, 12 * k, 2 * k);
                    g.FillRectangle(wave, 4 * k, 9 * k, 8 * k, 2 * k);
                    g.FillRectangle(wave, 6 * k, 7 * k, 4 * k, 2 * k);
                }
                // The handle from GetHicon is released with DestroyIcon once the Icon built from
                // it has been cloned, and the clone is returned.
                IntPtr h = bmp.GetHicon();
                Icon icon = (Icon)Icon.FromHandle(h).Clone();
                DestroyIcon(h);
                return icon;
            }
        }
    }
}
