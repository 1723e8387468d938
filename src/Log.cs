using System;
using System.IO;

namespace WondersWallpaper
{
    // Appends timestamped lines to log.txt in the settings folder; the file is
    // started over once it grows past about 200 KB.
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static void Write(string msg)
        {
            // Failures are swallowed, so logging never throws into callers, including the Settings
            // error handlers.
            try
            {
                // Keeps the size check, delete and append together across threads.
                lock (Gate)
                {
                    Directory.CreateDirectory(Settings.Folder);
                    string path = Path.Combine(Settings.Folder, "log.txt");
                    if (File.Exists(path) && new FileInfo(path).Length > 200000) File.Delete(path);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
