/*
 * Connects a real ScreenReceiver to the shared RemoteHost room and moves clipboard text and file
 * lists in both directions. The host's log lines serve as proof of what reached the remote side.
 * The constructor puts a PictureBox on the shared UI form, joins with the room's password and
 * waits for the first frame. It also builds a sample tree with an empty nested folder and a large
 * random file, and Dispose stops the receiver and clears the form.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UzakMasaustu;
using Xunit;

/// <summary>
/// Every class in the xUnit "RemoteHost" collection shares one host instance, and these classes
/// never run in parallel with each other.
/// </summary>
[Collection("RemoteHost")]
public class ClipboardTests : IDisposable
{
    private readonly RemoteHost _host;
    private readonly UiThread _ui = UiThread.Shared;
    private readonly ScreenReceiver _receiver;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pano_" + Guid.NewGuid().ToString("N"));

    public ClipboardTests(RemoteHost host)
    {
        _host = host;
        var view = _ui.Run(() =>
        {
            var box = new PictureBox();
            _ui.Form.Controls.Add(box);
            return box;
        });
        bool firstFrame = false;
        _receiver = new ScreenReceiver(RemoteHost.Room, view, "987654321", "izleyici", RemoteHost.Password);
        _receiver.FirstFrameReceived += () => firstFrame = true;
        Assert.True(_receiver.StartReceivingAsync().Wait(30000));
        // Pano olayları ilk kare geldikten sonra gönderilir
        Wait.Until(() => firstFrame, 15000, () => _receiver.IsConnected + " " + _receiver.GetDeltaStatistics());

        Directory.CreateDirectory(Path.Combine(_dir, "Klasör", "Boş"));
        Directory.CreateDirectory(Path.Combine(_dir, "Klasör", "alt"));
        File.WriteAllText(Path.Combine(_dir, "rapor.txt"), "rapor içeriği");
        var data = new byte[300000];
        // Seed 7 gives the same bytes on every run, and 300,000 random bytes make the packet span
        // several of the host's 64 KB WebSocket reads.
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(_dir, "Klasör", "alt", "veri.bin"), data);
    }

    public void Dispose()
    {
        _receiver.StopReceivingAsync().Wait(5000);
        _ui.Run(() => _ui.Form.Controls.Clear());
    }

    private string[] Sources => new[] { Path.Combine(_dir, "rapor.txt"), Path.Combine(_dir, "Klasör") };

    // Pano programdaki gibi UI thread'inde okunur (Mono'da başka thread'ler zaman zaman Latin-1 ya da boş okur)
    private string ClipboardText() => _ui.Run(() => { try { return Clipboard.GetText(); } catch (NullReferenceException) { return null; } });

    private string[] ClipboardFiles() => _ui.Run(() => { try { return Clipboard.GetFileDropList()?.Cast<string>().ToArray(); } catch (NullReferenceException) { return null; } });

    private void AssertSameTree(string expectedRoot, string actualRoot)
    {
        foreach (var name in new[] { "rapor.txt", "Klasör/alt/veri.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(expectedRoot, name)), File.ReadAllBytes(Path.Combine(actualRoot, name)));
        Assert.True(Directory.Exists(Path.Combine(actualRoot, "Klasör", "Boş")));
    }

    [Fact]
    public void TextCopiedHere_ReachesRemote()
    {
        int mark = _host.Mark;
        string text = "merhaba dünya " + Guid.NewGuid().ToString("N").Substring(0, 6);

        // Başka bir programda kopyalama
        Assert.Equal(0, Proc.Exec("xsel", "--clipboard --input", text));

        // The host logs each viewer clipboard message as "[pano] metin: " plus the text, so an
        // exact match shows the copied text arrived unchanged.
        _host.WaitFor(l => l == "[pano] metin: " + text, from: mark);
    }

    [Fact]
    public void TextFromRemote_LandsInClipboard_AndIsNotSentBack()
    {
        int mark = _host.Mark;

        // Türkçe harfler: başka thread'den okunan pano bunları bozuk okuyup karşıya geri gönderebilir
        foreach (var text in new[] { "uzaktan gelen yazı", "şöyle böyle ığdır", "çağrı üçüncü" })
        {
            _host.Command("text " + text);
            Wait.Until(() => ClipboardText() == text);
            // The pause gives the app time to echo the received text back. The assertion below
            // then requires that no clipboard text reached the host after mark.
            Thread.Sleep(1500);
        }
        Assert.DoesNotContain(_host.Lines(mark), l => l.StartsWith("[pano] metin"));
    }

    [Fact]
    public void FilesCopiedHere_AreSentWhenRemoteAsks()
    {
        int mark = _host.Mark;
        var list = new StringCollection();
        list.AddRange(Sources);

        _ui.Run(() => Clipboard.SetFileDropList(list));

        // The host logs the offer's count and its item names joined by ", ". This checks that both
        // top-level names were announced, in order, before any paste.
        _host.WaitFor(l => l.StartsWith("[pano] dosyalar bildirildi: 2 öğe") && l.EndsWith(": rapor.txt, Klasör"), from: mark);
        // "paste" makes the host send clipboard-paste-request. The app must answer with a UMCLIP1
        // packet, which the host unpacks into a new timestamped folder.
        _host.Command("paste");
        string line = _host.WaitFor(l => l.StartsWith("[pano] paket açıldı: "), 30000, mark);
        AssertSameTree(_dir, line.Substring("[pano] paket açıldı: ".Length));
    }

    [Fact]
    public void FilesFromRemote_LandInClipboardReadyToPaste()
    {
        _host.Command("files " + string.Join(" ", Sources));

        string[] files = null;
        // The paths must lie under a folder containing "UzakMasaustuClipboard", which shows the
        // app unpacked its own copies rather than pointing at the source files.
        Wait.Until(() => (files = ClipboardFiles()) != null && files.Length == 2 && files[0].Contains("UzakMasaustuClipboard"), 30000);
        Assert.Equal(new[] { "rapor.txt", "Klasör" }, files.Select(Path.GetFileName));
        // The parent of the first file is the unpack root, so the whole received tree is compared
        // with the source tree.
        AssertSameTree(_dir, Path.GetDirectoryName(files[0]));
    }
}
