/*
 * Tests loading and saving settings, the log file, and the scene list. Saved writes chosen values
 * before Load is called. Other tests write the settings or log file by hand to check parsing,
 * defaults and the log's size limit. The last test reads the private Scenes table by reflection
 * and checks each scene's page on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace WondersWallpaper.Tests
{
    public class SettingsTests : AppTest
    {
        private static object[] Values(Settings l)
        {
            // Puts the fields in a fixed order so that one array comparison checks every value at
            // once.
            return new object[] { l.Scene, l.FollowClock, l.Hour, l.Volume, l.Fps, l.AllDisplays, l.PauseWhenCovered };
        }

        [Fact]
        public void SaveThenLoad_KeepsEveryValue()
        {
            Saved(s => { s.Scene = "petra"; s.FollowClock = false; s.Hour = 6.2; s.Volume = 0.7; s.Fps = 60; s.AllDisplays = false; s.PauseWhenCovered = false; });

            Assert.Equal(new object[] { "petra", false, 6.2, 0.7, 60, false, false }, Values(Settings.Load()));
        }

        [Fact]
        public void Load_WithoutAFile_GivesTheDefaults()
        {
            Assert.Equal(new object[] { "taj-mahal", true, 17.3, 0.35, 30, true, true }, Values(Settings.Load()));
        }

        [Fact]
        public void Load_ReadsByTheRules()
        {
            // Each line tests one parsing rule. "followClock=true" must still give false. An fps
            // of 45 falls back to 30. "hour 9" has no '=', so it is skipped. "=10" has an empty
            // key. "scene=a=b" is split at its first '=', giving "a=b".
            File.WriteAllLines(SettingsFile, new[] { "followClock=true", "fps=45", "hour 9", "=10", "scene=a=b" });

            var l = Settings.Load();
            Assert.False(l.FollowClock);
            Assert.Equal(30, l.Fps);
            Assert.Equal(17.3, l.Hour);
            Assert.Equal("a=b", l.Scene);
        }

        [Fact]
        public void UnknownScene_FallsBackToTheFirst()
        {
            Saved(s => s.Scene = "atlantis");

            Assert.All(Forms(Start()), f => Assert.StartsWith(Address + "taj-mahal/", Source(f)));
        }

        [Theory]
        [InlineData(200000, 2)]
        [InlineData(200001, 1)]
        public void Log_TimestampsLines_AndStartsOverPast200000Bytes(int size, int lines)
        {
            // The file holds size bytes, counting the newline. At 200000 bytes the new line is
            // appended, giving 2 lines. At 200001 bytes the log starts over with only the new
            // line.
            File.WriteAllText(LogFile, new string('x', size - 1) + "\n");

            Log.Write("hello");
            var written = File.ReadAllLines(LogFile);
            Assert.Equal(lines, written.Length);
            // Each line starts with a yyyy-MM-dd HH:mm:ss timestamp and a space.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d hello$", written.Last());
        }

        [Fact]
        public void EveryScene_HasItsPageInTheOutput()
        {
            // Scenes is private, so it is read by reflection as an array of (id, name) tuples.
            var scenes = ((string id, string name)[])typeof(TrayApp).GetField("Scenes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.Equal(13, scenes.Length);
            Assert.All(scenes, s => Assert.True(File.Exists(Path.Combine(Program.ScenesDir, s.id, "scene.html")), s.id));
        }
    }
}
