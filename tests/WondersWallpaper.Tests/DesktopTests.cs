/*
 * Tests that the scene window is attached to whichever shell window holds the desktop icons, and
 * how the check for a covered screen decides. The first theory sets USER32_SHELL to pick a shell
 * layout, then checks both the parent Attach returns and the mode text it records. The second
 * theory places a foreground window of a given class, height and state, then asks IsScreenCovered
 * about the primary screen.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WondersWallpaper.Tests
{
    public class DesktopTests : AppTest
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);

        [Theory]
        [InlineData("win10", "WorkerW", "behind the icons (WorkerW)")]
        [InlineData("win11", "Progman", "behind the icons (Progman, Windows 11 24H2+)")]
        [InlineData("none", null, "no Progman window")]
        public void Attach_PutsTheWindowInWhateverHoldsTheIcons(string shell, string parentClass, string mode)
        {
            // Set before Attach so the chosen shell layout is in place when the window is
            // attached.
            Environment.SetEnvironmentVariable("USER32_SHELL", shell);
            using (var form = new Form())
            {
                IntPtr parent = Desktop.Attach(form.Handle, Screen.PrimaryScreen.Bounds);

                var cls = new StringBuilder(64);
                // A zero parent means nothing was attached, so the null class expected for "none"
                // is compared without calling GetClassName.
                if (parent != IntPtr.Zero) GetClassName(parent, cls, cls.Capacity);
                Assert.Equal(parentClass, parent == IntPtr.Zero ? null : cls.ToString());
                Assert.Equal(mode, Desktop.Mode);
            }
        }

        [Theory]
        [InlineData("Shell_TrayWnd", 100, "maximized", false)]
        [InlineData("Notepad", 100, "hidden", false)]
        [InlineData("Notepad", 100, "minimized", false)]
        [InlineData("Notepad", 100, "maximized", true)]
        [InlineData("Notepad", 95, "", true)]
        [InlineData("Notepad", 94, "", false)]
        public void IsScreenCovered_ByAVisibleWindowOverNearlyAllOfIt(string cls, int percent, string state, bool covered)
        {
            var b = Screen.PrimaryScreen.Bounds;
            // The window's height is a percentage of the screen, rounded up. On a 1080-pixel
            // screen, 95% gives 1026 rows and counts as covered, while 94% gives 1016 (1015.2
            // rounded up) and does not.
            Foreground(cls, new System.Drawing.Rectangle(b.X, b.Y, b.Width, (int)Math.Ceiling(b.Height * percent / 100.0)), state);

            Assert.Equal(covered, Desktop.IsScreenCovered(b));
        }
    }
}
