/*
 * Tests the tray app from start to finish: the scene windows, each menu item, the single-instance
 * mutex, the cover timer, the Run registry value, quitting and an Explorer restart. Each test
 * calls Start and gets the windows from Forms. It drives the menu with Click and reads the address
 * of each window with Source. Sent counts how many times a script call has been sent so far. These
 * counts add up over the whole test, so later asserts expect totals, not new calls. Pump lets
 * timers run for the given milliseconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WondersWallpaper.Tests
{
    public class TrayAppTests : AppTest
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string s);

        [Fact]
        public void Start_OneSceneWindowPerScreenPrimaryFirst_MusicOnTheFirst_FirstRunSaves()
        {
            var forms = Forms(Start());

            Assert.Equal(Screen.AllScreens.Length, forms.Count);
            Assert.True(forms[0].Display.Primary);
            // The default query shows the defaults. fps=30, and hour=-1 means follow the clock.
            // audio=1 is set on the primary window only, and the volume is 0.35.
            for (int i = 0; i < forms.Count; i++)
                Assert.Equal(Address + "taj-mahal/scene.html?mode=live&fps=30&speed=1&hour=-1&audio=" + (i == 0 ? 1 : 0) + "&vol=0.35",
                    Source(forms[i]));
            Assert.Contains(": behind the icons (WorkerW)", File.ReadAllText(LogFile));
            Assert.True(File.Exists(SettingsFile));
            // The pause gives a timer time to send audioTick() at least once.
            Pump(600);
            Assert.True(Sent("audioTick()") > 0);
        }

        [Fact]
        public void SecondCopy_ReturnsAtOnceWhileTheMutexIsHeld()
        {
            // The mutex is held under the app's own name, so Main sees another copy already
            // running.
            using (new Mutex(true, @"Local\WondersWallpaper"))
            {
                // Main is private, so it is run by reflection on a background thread. A hang then
                // fails the Join instead of stopping the test run.
                var main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null))
                    { IsBackground = true };
                main.Start();
                Assert.True(main.Join(5000));
            }
            // With no log file, the second copy returned before it wrote anything.
            Assert.False(File.Exists(LogFile));
        }

        [Fact]
        public void NextScene_WrapsToTheFirst_ChooseAScene_LoadsEveryWindow()
        {
            Saved(s => s.Scene = "lighthouse-storm");
            var app = Start();

            // Next scene goes from lighthouse-storm to taj-mahal, which checks that the order
            // wraps from the end back to the first scene.
            Click(app, "Next scene");
            Assert.All(Forms(app), f => Assert.StartsWith(Address + "taj-mahal/", Source(f)));
            Assert.Equal("Wonders Wallpaper: Taj Mahal", Field<NotifyIcon>(app, "icon").Text);
            Click(app, "Choose a scene", "Petra");
            Assert.All(Forms(app), f => Assert.StartsWith(Address + "petra/", Source(f)));
            Assert.Equal("petra", Settings.Load().Scene);
        }

        [Fact]
        public void TimeOfDay_SendsTheHourToEveryWindowAndSavesIt()
        {
            var app = Start();
            int windows = Forms(app).Count;

            // Night sends setHour(22.5) once per window, turns FollowClock off and saves the hour.
            // Follow my clock sends -1, which turns FollowClock back on.
            Click(app, "Time of day", "Night");
            Assert.Equal(windows, Sent("setHour(22.5)"));
            Assert.False(Settings.Load().FollowClock);
            Assert.Equal(22.5, Settings.Load().Hour);
            Click(app, "Time of day", "Follow my clock");
            Assert.Equal(windows, Sent("setHour(-1)"));
            Assert.True(Settings.Load().FollowClock);
        }

        [Fact]
        public void Music_FromOffReloadsWithAudio_ThenSetsTheVolumeOnTheFirstWindowOnly()
        {
            Saved(s => s.Volume = 0);
            var app = Start();
            // With a volume of 0, the first window starts with its audio off.
            Assert.Contains("&audio=0&vol=0", Source(Forms(app)[0]));

            Click(app, "Music", "Quiet");
            // Going from off to Quiet reloads the page with audio=1 and vol=0.2. Loud, below, only
            // sends setVolume to the one window that plays music.
            Assert.EndsWith("&audio=1&vol=0.2", Source(Forms(app)[0]));
            Click(app, "Music", "Loud");
            Assert.Equal(1, Sent("setVolume(0.7)"));
            Assert.Equal(0.7, Settings.Load().Volume);
        }

        [Fact]
        public void Smoothness_SendsTheFrameRateAndSavesIt()
        {
            var app = Start();

            Click(app, "Smoothness", "60 frames a second");
            Assert.Equal(Forms(app).Count, Sent("setFPS(60)"));
            Assert.Equal(60, Settings.Load().Fps);
        }

        [Fact]
        public void PauseAndResume_EveryWindowAndTheMusic_EvenWhileCovered()
        {
            var app = Start();
            int windows = Forms(app).Count;

            Click(app, "Pause");
            Assert.Equal(windows, Sent("setPaused(true)"));
            // Scenes pause in every window, but audio is paused only once, because only the first
            // window plays it.
            Assert.Equal(1, Sent("setAudioPaused(true)"));
            Click(app, "Resume");
            Assert.Equal(windows, Sent("setPaused(false)"));
            Assert.Equal(1, Sent("setAudioPaused(false)"));

            // The covered scene stays paused, but the music still follows Pause and Resume.
            Foreground("Notepad", Screen.PrimaryScreen.Bounds, "maximized");
            // The wait lets the cover timer see the maximised window and pause the covered scene.
            // The audio counts still rise to 2 when Pause and Resume are clicked.
            Pump(1500);
            Click(app, "Pause");
            Assert.Equal(2, Sent("setAudioPaused(true)"));
            Click(app, "Resume");
            Assert.Equal(2, Sent("setAudioPaused(false)"));
        }

        [Fact]
        public void ShowOnAllDisplays_RebuildsForOneOrAllAndSaves()
        {
            var app = Start();
            // The toggle test needs at least two screens, or one window and all windows would look
            // the same.
            Assert.True(Screen.AllScreens.Length > 1, "The test command gives Xvfb two screens.");

            Click(app, "Show on all displays");
            // Turned off, only the primary screen keeps a window.
            Assert.True(Assert.Single(Forms(app)).Display.Primary);
            Assert.False(Settings.Load().AllDisplays);
            Click(app, "Show on all displays");
            Assert.Equal(Screen.AllScreens.Length, Forms(app).Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CoverTimer_PausesUnderAMaximisedWindow_OnlyWithTheItemOn(bool pauseWhenCovered)
        {
            Saved(s => s.PauseWhenCovered = pauseWhenCovered);
            Foreground("Notepad", Screen.PrimaryScreen.Bounds, "maximized");
            Start();

            // The wait gives the cover timer time to run. A setPaused(true) is expected only when
            // pause-when-covered is on.
            Pump(1500);
            Assert.Equal(pauseWhenCovered ? 1 : 0, Sent("setPaused(true)"));
            // Deleting the file removes the maximised window, so the next timer tick can resume
            // the scene.
            File.Delete(ForegroundFile);
            Pump(1500);
            Assert.Equal(pauseWhenCovered ? 1 : 0, Sent("setPaused(false)"));
        }

        [Fact]
        public void StartWithWindows_WritesThenRemovesTheRunValue()
        {
            var app = Start();
            Func<object> run = () => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("Wonders Wallpaper");

            Click(app, "Start with Windows");
            // The Run value holds the executable path in quotes. A second click deletes the value,
            // so reading it returns null.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", run());
            Click(app, "Start with Windows");
            Assert.Null(run());
        }

        [Fact]
        public void Quit_ClosesTheWindowsAndSetsTheWallpaperAgain()
        {
            var app = Start();
            var forms = Forms(app).ToList();

            // The quit path's standard error output is captured to check that the saved wallpaper
            // path is set again.
            string printed = StandardError(() => Click(app, "Quit Wonders Wallpaper"));
            Assert.Empty(Forms(app));
            Assert.All(forms, f => Assert.True(f.IsDisposed));
            Assert.Contains("wallpaper: " + Wallpaper, printed);
            Assert.EndsWith(" quit", File.ReadAllLines(LogFile).Last());
        }

        [Fact]
        public void ExplorerRestart_RebuildsTheWindows()
        {
            var app = Start();
            var before = Forms(app).ToList();
            var watcher = Field<ExplorerWatcher>(app, "watcher");

            // TaskbarCreated is a registered message, so its number is looked up at run time.
            // WndProc is then called directly by reflection.
            var m = Message.Create(watcher.Handle, (int)RegisterWindowMessage("TaskbarCreated"), IntPtr.Zero, IntPtr.Zero);
            typeof(ExplorerWatcher).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watcher, new object[] { m });
            // Every old window is disposed, and the same number of new windows load the same
            // scene.
            Assert.All(before, f => Assert.True(f.IsDisposed));
            Assert.Equal(before.Count, Forms(app).Count);
            Assert.All(Forms(app), f => Assert.StartsWith(Address + "taj-mahal/", Source(f)));
        }
    }
}
