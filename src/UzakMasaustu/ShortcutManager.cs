/*
 * Makes sure the current user's desktop holds an UzakMasaustu.lnk shortcut that points at the
 * preferred copy of the running executable. The entry point resolves the desktop folder and the
 * target, which is a copy under the common application data folder when one exists and otherwise
 * the running file. An existing shortcut is kept only when its target already equals that path,
 * compared case-insensitively. Otherwise the shortcut is written through the WScript.Shell COM
 * object, with a hidden PowerShell process driving the same object as a fallback. Failures are
 * logged through DebugLog and not passed to the caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace UzakMasaustu
{
    /// <summary>
    /// Uygulama başladığında kullanıcının Desktop'ında uygulamanın kısayolunu oluşturur
    /// </summary>
    public static class ShortcutManager
    {
        /// <summary>
        /// A fixed file name lets a later start find and check the shortcut that an earlier start
        /// created.
        /// </summary>
        private const string ShortcutName = "UzakMasaustu.lnk";
        /// <summary>
        /// Names the subfolder under the common application data folder, or under the temp folder
        /// as a fallback, where the preferred executable copy is looked for.
        /// </summary>
        private const string AppDataFolderName = "UzakMasaustu";
        /// <summary>
        /// While this stays empty, every DebugLog call returns at once. Setting it to a file path
        /// turns on timestamped appended logging.
        /// </summary>
        private static string _debugLogPath = "";

        /// <summary>
        /// Kullanıcının Desktop'ında kısayolun bulunup bulunmadığını kontrol eder.
        /// Yoksa yeni bir kısayol oluşturur.
        /// </summary>
        public static void EnsureUserDesktopShortcut()
        {
            try
            {
                DebugLog("=== ShortcutManager başladı ===");
                DebugLog($"Executable Path: {Assembly.GetExecutingAssembly().Location}");
                DebugLog($"Base Directory: {AppDomain.CurrentDomain.BaseDirectory}");
                
                // Sadece kullanıcı Desktop'ında kısayol oluştur
                TryCreateUserDesktopShortcut();
            }
            catch (Exception ex)
            {
                // TryCreateUserDesktopShortcut catches its own exceptions, so this handler runs
                // only when one of the logging lines above throws. The call below then repeats the
                // same attempt.
                DebugLog($"HATA: {ex.GetType().Name} - {ex.Message}");
                DebugLog($"StackTrace: {ex.StackTrace}");
                
                // Fallback: Sadece kullanıcı Desktop'ında dene
                TryCreateUserDesktopShortcut();
            }
        }

        /// <summary>
        /// Kullanıcının Desktop'ında kısayolu oluşturur
        /// </summary>
        private static void TryCreateUserDesktopShortcut()
        {
            try
            {
                // Kullanıcının Desktop'ını bul
                string userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                
                // An empty result from GetFolderPath and a desktop path that does not exist both
                // end here without creating anything.
                if (string.IsNullOrEmpty(userDesktop) || !Directory.Exists(userDesktop))
                {
                    DebugLog($"Kullanıcı Desktop yolu bulunamadı: {userDesktop}");
                    return;
                }

                string desktopShortcutPath = Path.Combine(userDesktop, ShortcutName);
                // The creation methods resolve this path again on their own. The check and the
                // write therefore agree unless the preferred copy appears or disappears in
                // between.
                string preferredExePath = GetPreferredExePath();

                // Kısayol mevcut mu ve doğru hedefi gösteriyor mu kontrol et
                if (File.Exists(desktopShortcutPath) && IsShortcutTargetCorrect(desktopShortcutPath, preferredExePath))
                {
                    DebugLog("Kullanıcı masaüstünde kısayol zaten mevcut ve hedefi doğru");
                    return;
                }

                DebugLog("Kullanıcı masaüstünde kısayol oluşturuluyor...");
                // This also runs when a shortcut exists but points elsewhere, and the file is
                // rewritten in place. For example, a shortcut to a downloaded copy is redirected
                // once the ProgramData copy exists.
                CreateShortcut(desktopShortcutPath);
                DebugLog($"Kısayol kullanıcı Desktop'ında oluşturuldu: {desktopShortcutPath}");
            }
            catch (Exception ex)
            {
                DebugLog($"Kullanıcı Desktop hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Verilen yolda .lnk kısayolunu oluşturur.
        /// Önce COM (WScript.Shell), başarısız olursa PowerShell fallback.
        /// </summary>
        private static void CreateShortcut(string shortcutPath)
        {
            // Yöntem 1: WScript.Shell COM yöntemi (daha hızlı)
            try
            {
                DebugLog("Yöntem 1: WScript.Shell COM kullanılıyor...");
                // If WScript.Shell is not registered, GetTypeFromProgID yields null and
                // CreateInstance throws. That failure lands in the catch below and moves on to
                // PowerShell.
                CreateShortcutComWScript(shortcutPath);
                DebugLog("Yöntem 1 başarılı");
                return;
            }
            catch (Exception ex)
            {
                DebugLog($"Yöntem 1 başarısız: {ex.Message}");
            }

            // Yöntem 2: PowerShell fallback
            try
            {
                DebugLog("Yöntem 2: PowerShell kullanılıyor...");
                CreateShortcutPowerShell(shortcutPath);
                DebugLog("Yöntem 2 başarılı");
            }
            catch (Exception ex)
            {
                DebugLog($"Yöntem 2 başarısız: {ex.Message}");
                DebugLog("HATA: Tüm shortcut oluşturma yöntemleri başarısız oldu");
                // The underlying messages reach only the log. This exception carries none of them
                // and is caught by TryCreateUserDesktopShortcut.
                throw new Exception("Tüm shortcut oluşturma yöntemleri başarısız oldu");
            }
        }

        /// <summary>
        /// WScript.Shell COM nesnesini kullanarak .lnk kısayolu oluşturur.
        /// Bu Windows API'sinin standart yöntemidir.
        /// </summary>
        private static void CreateShortcutComWScript(string shortcutPath)
        {
            object shell = null;
            object comShortcut = null;

            // Members are reached by late binding through InvokeMember, so no interop types are
            // needed. No .lnk is written until Save runs as the last step.
            try
            {
                // WScript.Shell COM nesnesini al
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                if (shell == null)
                    throw new Exception("WScript.Shell nesnesi oluşturulamadı");

                // Kısayolu al veya oluştur
                comShortcut = shell.GetType().InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath }
                );

                // Hedefi ayarla
                string exeToUse = GetPreferredExePath();
                // The working directory is the folder of the chosen executable, so relative paths
                // used by the launched program resolve next to it.
                string workingDir = Path.GetDirectoryName(exeToUse);
                
                comShortcut.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    comShortcut,
                    new object[] { exeToUse }
                );

                // Çalışma dizinini ayarla
                comShortcut.GetType().InvokeMember(
                    "WorkingDirectory",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    comShortcut,
                    new object[] { workingDir }
                );

                // Açıklamayı ayarla
                comShortcut.GetType().InvokeMember(
                    "Description",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    comShortcut,
                    new object[] { "Uzak Masaustu" }
                );

                // İkonu ayarla
                comShortcut.GetType().InvokeMember(
                    "IconLocation",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    comShortcut,
                    new object[] { exeToUse + ",0" }
                );

                // Pencere stili ayarla (1 = normal)
                comShortcut.GetType().InvokeMember(
                    "WindowStyle",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    comShortcut,
                    new object[] { 1 }
                );

                // Kaydet
                comShortcut.GetType().InvokeMember(
                    "Save",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    comShortcut,
                    null
                );
            }
            finally
            {
                // COM nesnelerini temizle
                if (comShortcut != null && System.Runtime.InteropServices.Marshal.IsComObject(comShortcut))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comShortcut);

                // The shortcut object is released before the shell that created it. The finally
                // block runs on both success and failure, so neither COM reference is left alive.
                if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// PowerShell kullanarak .lnk kısayolu oluşturur (fallback yöntemi).
        /// Daha yavaş ama daha uyumlu.
        /// </summary>
        private static void CreateShortcutPowerShell(string shortcutPath)
        {
            string exeToUse = GetPreferredExePath();
            // This repeats the target and working-directory choice of the COM path, so both
            // methods produce the same shortcut.
            string workingDir = Path.GetDirectoryName(exeToUse);

            // PowerShell script
            string psScript = $"$shell = New-Object -ComObject WScript.Shell; $shortcut = $shell.CreateShortcut('{shortcutPath.Replace("'", "''")}'); $shortcut.TargetPath = '{exeToUse.Replace("'", "''")}'; $shortcut.WorkingDirectory = '{workingDir.Replace("'", "''")}'; $shortcut.Description = 'Uzak Masaustu'; $shortcut.IconLocation = '{exeToUse.Replace("'", "''")},0'; $shortcut.WindowStyle = 1; $shortcut.Save();";

            // The script runs under -Command inside double quotes, and each path sits in a
            // single-quoted PowerShell string. A path such as C:\a'b is embedded as 'C:\a''b',
            // which PowerShell reads back as C:\a'b.
            using (var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -Command \"{psScript}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
            {
                // The wait is limited to 5000 ms so that a hung PowerShell process cannot block
                // startup indefinitely; one still running then is killed and counts as failed.
                if (!process.WaitForExit(5000)) // 5 saniye timeout
                {
                    process.Kill();
                    throw new Exception("PowerShell zaman aşımı (5 saniye)");
                }

                // Standard error is read only after the process has exited with a non-zero code,
                // and its text is put into the thrown message.
                if (process.ExitCode != 0)
                {
                    string error = process.StandardError.ReadToEnd();
                    throw new Exception($"PowerShell hatası (exit code: {process.ExitCode}): {error}");
                }
            }
        }

        /// <summary>
        /// Prefers an installed copy with the same file name. If App.exe runs from a download
        /// folder and ProgramData\UzakMasaustu\App.exe exists, that copy is returned; otherwise the
        /// running file's own location is.
        /// </summary>
        private static string GetPreferredExePath()
        {
            string runningExePath = Assembly.GetExecutingAssembly().Location;
            string exeName = Path.GetFileName(runningExePath);
            string programDataAppPath = GetProgramDataAppPath();
            string preferredPath = Path.Combine(programDataAppPath, exeName);

            return File.Exists(preferredPath) ? preferredPath : runningExePath;
        }

        private static string GetProgramDataAppPath()
        {
            try
            {
                // CommonApplicationData is the machine-wide data folder. A blank result or any
                // exception falls back to the same subfolder under the user's temp path.
                string programDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrWhiteSpace(programDataRoot))
                {
                    return Path.Combine(Path.GetTempPath(), AppDataFolderName);
                }

                return Path.Combine(programDataRoot, AppDataFolderName);
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), AppDataFolderName);
            }
        }

        /// <summary>
        /// Debug log dosyasına yazar
        /// </summary>
        private static void DebugLog(string message)
        {
            // The empty check comes first, so no timestamp or string is built when logging is off.
            if (string.IsNullOrEmpty(_debugLogPath)) return;
            try
            {
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                // Any I/O error is swallowed, so logging can never stop shortcut creation.
                System.IO.File.AppendAllText(_debugLogPath, logEntry + System.Environment.NewLine);
            }
            catch
            {
                // Logging hatası uygulamayı engellemez
            }
        }

        /// <summary>
        /// Mevcut .lnk kısayolunun hedefini kontrol eder
        /// </summary>
        private static bool IsShortcutTargetCorrect(string shortcutPath, string expectedTarget)
        {
            object shell = null;
            object shortcut = null;
            try
            {
                // WScript.Shell's CreateShortcut on an existing path loads that .lnk, which lets
                // its TargetPath be read without changing the file.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                shortcut = shell?.GetType().InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath }
                );

                // If the shell or shortcut could not be created, the null-conditional chain leaves
                // currentTarget null. The comparison with the non-null expected path then returns
                // false.
                string currentTarget = shortcut?.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null
                ) as string;

                // Karşılaştırma (case-insensitive)
                return string.Equals(currentTarget, expectedTarget, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure while reading is treated as a wrong target, so the caller recreates
                // the shortcut instead of trusting it.
                return false;
            }
            finally
            {
                // COM nesnelerini temizle (okuma hata verse de)
                if (shortcut != null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                
                if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }
    }
}
