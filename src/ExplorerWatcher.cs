using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WondersWallpaper
{
    // Explorer (the desktop) crashes and restarts fairly often. Everything behind the
    // icons then has to be recreated, including our scene window.
    internal class ExplorerWatcher : NativeWindow
    {
        private readonly uint msg;
        private readonly Action onRestart;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string s);

        public ExplorerWatcher(Action onRestart)
        {
            this.onRestart = onRestart;
            // Windows broadcasts "TaskbarCreated" to top-level windows whenever the taskbar is
            // created again, as after Explorer restarts.
            msg = RegisterWindowMessage("TaskbarCreated");
            // An empty CreateParams gives a hidden top-level window, which is enough to receive
            // that broadcast. The caption is set only because Mono cannot create a window without one.
            CreateHandle(new CreateParams { Caption = "" });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)msg) onRestart();
            base.WndProc(ref m);
        }
    }
}
