/*
 * Launches the built app under mono with a fresh HOME and the stubs folder first on PATH. It waits
 * up to 30 s each for a desktop shortcut file and for a window titled "Uzak Masa" owned by that
 * process. It then kills the app and checks the shortcut by searching its bytes as hyphenated hex
 * strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using UzakMasaustu;
using Xunit;

public class AppStartTests
{
    [Fact]
    public void Start_OpensMainWindow_AndPutsShortcutOnDesktop()
    {
        string home = Path.Combine(Path.GetTempPath(), "home_" + Guid.NewGuid().ToString("N"));
        string shortcut = Path.Combine(home, "Desktop", "UzakMasaustu.lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
        string exe = typeof(Form1).Assembly.Location;
        var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        // With the stubs folder first on PATH, programs the app starts by name are looked up there
        // before the system ones.
        start.EnvironmentVariables["PATH"] = Path.Combine(RemoteHost.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");

        using (var app = Process.Start(start))
        {
            try
            {
                Wait.Until(() => File.Exists(shortcut), 30000);
                Wait.Until(() => Proc.Exec("xdotool", $"search --pid {app.Id} --name \"Uzak Masa\"") == 0, 30000);
            }
            finally
            {
                // Killing in finally ends the app even when a wait times out, so no window
                // outlives the test.
                app.Kill();
            }
        }

        // Kısayol: hedef (LocalBasePath), açıklama ve çalışma klasörü (Unicode)
        string lnk = BitConverter.ToString(File.ReadAllBytes(shortcut));
        Assert.StartsWith("4C-00-00-00", lnk);
        // The target is matched as UTF-8 bytes ending in a NUL. The description and working folder
        // below are matched as UTF-16LE bytes from Encoding.Unicode.
        Assert.Contains(BitConverter.ToString(Encoding.UTF8.GetBytes(exe + "\0")), lnk);
        Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes("Uzak Masaustu")), lnk);
        Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes(Path.GetDirectoryName(exe))), lnk);
    }
}
