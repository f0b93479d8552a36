/*
 * Allows only one running instance of the app. At startup it claims a named mutex; if another
 * process already owns it, the existing window is restored and brought to the front, and this
 * process exits. Otherwise the WinForms message loop runs MainForm until it closes, and the mutex
 * is released in finally.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObnoRix
{
    internal static class Program
    {
        public const string AppName = "Drararia TV";
        public const string DataName = "ObnoRix";

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        [STAThread]
        static void Main()
        {
            bool created;
            var mutex = new System.Threading.Mutex(true, "ObnoRix-app-" + AppName.Replace(' ', '-'), out created);
            try
            {
                if (!created)
                {
                    // This matches a top-level window by its exact title only, so nothing is
                    // restored unless that window's caption equals AppName.
                    IntPtr w = FindWindow(null, AppName);
                    if (w != IntPtr.Zero) { ShowWindow(w, 9 /* restore */); SetForegroundWindow(w); }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            finally { if (mutex != null) mutex.Dispose(); }
        }
    }
}
