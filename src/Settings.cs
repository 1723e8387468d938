/*
 * Loads and saves user preferences as key=value lines in a text file under the per-user local app
 * data folder, and turns a per-user startup entry in the registry on or off. Load starts from the
 * field defaults and overrides only the keys it finds in the file, while Save writes every
 * persisted field back. Paused is neither written nor read. Errors in either method are logged and
 * swallowed, so after a failed Load the object keeps whatever values were set before the error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace WondersWallpaper
{
    // Settings live in %LOCALAPPDATA%\Wonders Wallpaper\settings.txt as key=value lines.
    // "Paused" is session-only and is not persisted.
    internal class Settings
    {
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wonders Wallpaper");
        private static string FilePath { get { return Path.Combine(Folder, "settings.txt"); } }
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Playing is the default; pausing is chosen from the tray.
        public bool Paused = false;

        public string Scene = "taj-mahal";
        public bool FollowClock = true;
        public double Hour = 17.3;      // fractional local hour
        public double Volume = 0.35;
        public int Fps = 30;            // 30 or 60
        public bool AllDisplays = true;
        public bool PauseWhenCovered = true;

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var kv = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines that begin with '=' (an empty key).
                    if (eq <= 0) continue;
                    // Splits at the first '=', so "scene=a=b" gives the key "scene" and the value
                    // "a=b". A repeated key keeps its last value.
                    kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                var inv = CultureInfo.InvariantCulture;
                string v;
                if (kv.TryGetValue("scene", out v)) s.Scene = v;
                // Only "1" means true, so "true" or "yes" load as false.
                if (kv.TryGetValue("followClock", out v)) s.FollowClock = v == "1";
                // On a value that does not parse, TryParse writes 0 to the field, so "hour=abc"
                // loads as 0 rather than 17.3.
                if (kv.TryGetValue("hour", out v)) double.TryParse(v, NumberStyles.Float, inv, out s.Hour);
                if (kv.TryGetValue("volume", out v)) double.TryParse(v, NumberStyles.Float, inv, out s.Volume);
                if (kv.TryGetValue("fps", out v)) int.TryParse(v, out s.Fps);
                if (kv.TryGetValue("allDisplays", out v)) s.AllDisplays = v == "1";
                if (kv.TryGetValue("pauseWhenCovered", out v)) s.PauseWhenCovered = v == "1";
                // Any other rate becomes 30, including 0 from a failed parse and values like 45.
                if (s.Fps != 60) s.Fps = 30;
            }
            catch (Exception e) { Log.Write("settings: " + e.Message); }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Invariant culture keeps '.' as the decimal mark, matching the invariant parse in
                // Load.
                var inv = CultureInfo.InvariantCulture;
                string[] lines = {
                    "scene=" + Scene,
                    "followClock=" + (FollowClock ? "1" : "0"),
                    "hour=" + Hour.ToString(inv),
                    "volume=" + Volume.ToString(inv),
                    "fps=" + Fps.ToString(),
                    "allDisplays=" + (AllDisplays ? "1" : "0"),
                    "pauseWhenCovered=" + (PauseWhenCovered ? "1" : "0")
                };
                // Replaces the whole file, so keys that Save does not write are dropped.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { Log.Write("settings: " + e.Message); }
        }

        /// <summary>
        /// Uses the registry's Run key, not settings.txt, so this value lives outside the Settings
        /// object.
        /// </summary>
        public static bool StartWithWindows
        {
            get
            {
                // OpenSubKey returns null when the key is missing, which reads as false.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue("Wonders Wallpaper") != null;
            }
            set
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so an install folder with spaces still launches. Passing
                    // false to DeleteValue means no exception is raised when the value is absent.
                    if (value) key.SetValue("Wonders Wallpaper", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                    else key.DeleteValue("Wonders Wallpaper", false);
                }
            }
        }
    }
}
