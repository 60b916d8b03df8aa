/*
 * Entry point: makes sure the desktop shortcut exists, then runs the main form's message loop on
 * an STA thread.
 */
using System;
using System.Windows.Forms;

namespace UzakMasaustu
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Uygulama başladığında kullanıcının Desktop'ına kısayol
            ShortcutManager.EnsureUserDesktopShortcut();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
