/*
 * Shared test support. RemoteHost runs the stub as a child process, collects its stdout lines
 * under a lock, lets tests search the lines after a Mark, and sends stdin commands. Wait.Until
 * polls a condition, UiThread runs the single STA message loop that owns every test window, and
 * Proc runs an external tool. Parallel test runs are turned off for the whole assembly, so tests
 * never compete for port 8080 or the shared UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>stubs/RemoteHost: oda 123456789 (şifre 1234); stdout satırları okunur, stdin'e komut yazılır.</summary>
public sealed class RemoteHost : IDisposable
{
    public const string Room = "123456789";
    public const string Password = "1234";
    public static readonly string Root = FindRoot();
    public readonly string OutDir = Path.Combine(Path.GetTempPath(), "remotehost_" + Guid.NewGuid().ToString("N"));
    private readonly Process _process;
    private readonly List<string> _lines = new List<string>();

    public RemoteHost()
    {
        // A test connection to 8080: if anything accepts it, startup is refused instead of
        // launching a second stub on the same port.
        using (var probe = new TcpClient())
        {
            try { probe.Connect("127.0.0.1", 8080); } catch (SocketException) { }
            if (probe.Connected) throw new InvalidOperationException("127.0.0.1:8080 kullanımda; başka bir RemoteHost açık olabilir");
        }
        // Runs the built stub DLL through dotnet with the fixed room, the password and a unique
        // output folder, with stdin and stdout redirected.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(Root, "stubs/RemoteHost/bin/Release/net10.0/RemoteHost.dll")}\" --room {Room} --password {Password} --out \"{OutDir}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        // A null Data marks the end of the stream and is not stored.
        _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        // The constructor blocks up to 30 s until the stub prints its "dinliyor" line.
        WaitFor(l => l.Contains("dinliyor"), 30000);
    }

    /// <summary>
    /// The current line count; passing it later as from skips all output produced before this
    /// point.
    /// </summary>
    public int Mark { get { lock (_lines) return _lines.Count; } }

    public string WaitFor(Func<string, bool> match, int timeoutMs = 15000, int from = 0)
    {
        string found = null;
        // found is set inside the lambda, taking the first match at or after from. On timeout the
        // message lists those same lines.
        Wait.Until(() => { lock (_lines) found = _lines.Skip(from).FirstOrDefault(match); return found != null; }, timeoutMs,
            () => "RemoteHost çıktısı:\n" + string.Join("\n", Lines(from)));
        return found;
    }

    public List<string> Lines(int from = 0) { lock (_lines) return _lines.Skip(from).ToList(); }

    public void Command(string line) => _process.StandardInput.WriteLine(line);

    public void Dispose()
    {
        // Any exception from Kill, such as when the process has already exited, is ignored.
        try { _process.Kill(); } catch { }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }
}

[CollectionDefinition("RemoteHost")]
public class RemoteHostCollection : ICollectionFixture<RemoteHost> { }

public static class Wait
{
    /// <summary>
    /// Polls every 100 ms. The condition always runs at least once, and the timeout is only checked
    /// after a failed check.
    /// </summary>
    public static void Until(Func<bool> condition, int timeoutMs = 15000, Func<string> describe = null)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Beklenen durum oluşmadı. " + describe?.Invoke());
            Thread.Sleep(100);
        }
    }
}

/// <summary>Mesaj döngüsü olan tek STA thread (programdaki gibi tek UI thread); pencereler burada çalışır.</summary>
public sealed class UiThread
{
    /// <summary>
    /// Created once, on first use, and shared by every test class in the process.
    /// </summary>
    public static readonly UiThread Shared = new UiThread();
    private readonly Form _host;

    private UiThread()
    {
        Form host = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            host = new Form { ShowInTaskbar = false };
            // Shown: tutamaç tamamen oluştuktan sonra (Load sırasında Invoke hâlâ çağıranın thread'inde çalışır)
            host.Shown += (s, e) => ready.Set();
            Application.Run(host);
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread, so the message loop never keeps the test process alive.
        thread.IsBackground = true;
        thread.Start();
        // The constructor blocks until the host form has been shown, so Invoke works straight
        // away.
        ready.Wait();
        _host = host;
    }

    public Form Form => _host;

    /// <summary>
    /// Invoke blocks until the delegate has run on the UI thread, returns its result, and rethrows
    /// its exceptions to the caller.
    /// </summary>
    public T Run<T>(Func<T> func) => (T)_host.Invoke(func);

    public void Run(Action action) => _host.Invoke(action);
}

public static class Proc
{
    public static int Exec(string file, string args, string stdin = null)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
        {
            if (stdin != null) p.StandardInput.Write(stdin);
            // Closing stdin after the optional input means the tool never waits for more input;
            // the wait for exit is limited to 10 s.
            p.StandardInput.Close();
            p.WaitForExit(10000);
            return p.ExitCode;
        }
    }
}
