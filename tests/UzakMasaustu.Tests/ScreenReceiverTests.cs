/*
 * Tests ScreenReceiver directly against the shared stub, and in one case against a WebRtcClient
 * acting as the sharing side. Each receiver gets a PictureBox created on the UI thread and is
 * recorded in _receivers, so Dispose can stop them all and empty the host form. Start allows
 * StartReceivingAsync 90 s to finish. The stub's stdin commands stop, pause and resume drive the
 * failure cases, and ConnectionFailed is captured into a local variable so the reported reason can
 * be checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using UzakMasaustu;
using Xunit;

[Collection("RemoteHost")]
public class ScreenReceiverTests : IDisposable
{
    private readonly RemoteHost _host;
    private readonly UiThread _ui = UiThread.Shared;
    private readonly List<ScreenReceiver> _receivers = new List<ScreenReceiver>();

    public ScreenReceiverTests(RemoteHost host)
    {
        _host = host;
    }

    /// <summary>
    /// With withHandle false the box is never added to the shown host form, so it has no parent and
    /// no window handle yet.
    /// </summary>
    private PictureBox NewView(bool withHandle = true)
    {
        return _ui.Run(() =>
        {
            var view = new PictureBox();
            if (withHandle) _ui.Form.Controls.Add(view);
            return view;
        });
    }

    private ScreenReceiver NewReceiver(string room = RemoteHost.Room, PictureBox view = null)
    {
        // The arguments are the target room, the view, this side's own id "987 654 321", a name,
        // the stub's password and the server address 127.0.0.1.
        var receiver = new ScreenReceiver(room, view ?? NewView(), "987 654 321", "izleyici", RemoteHost.Password, "127.0.0.1");
        _receivers.Add(receiver);
        return receiver;
    }

    private static void Start(ScreenReceiver receiver)
    {
        // Wait returns false on timeout, which fails the assert. A finished start does not mean
        // connected: the timeout test checks IsConnected separately.
        Assert.True(receiver.StartReceivingAsync().Wait(90000));
    }

    public void Dispose()
    {
        // Each stop is given at most 5 s, so one receiver that hangs cannot block the others or
        // the cleanup of the form.
        foreach (var receiver in _receivers) receiver.StopReceivingAsync().Wait(5000);
        _ui.Run(() => _ui.Form.Controls.Clear());
    }

    [Fact]
    public void Room_WithNoProgram_TimesOut()
    {
        // No program serves this room, so starting completes but leaves the receiver disconnected
        // with a failure reason.
        var receiver = NewReceiver(room: "555000111");

        Start(receiver);

        Assert.False(receiver.IsConnected);
        Assert.Equal("Bağlanmak istediğiniz bilgisayarın programı açık değil yada interneti yok", receiver.LastFailureReason);
    }

    [Fact]
    public void StopAll_FromRemote_EndsSession()
    {
        var receiver = NewReceiver();
        string reason = null;
        receiver.ConnectionFailed += r => reason = r;
        Start(receiver);

        _host.Command("stop");

        Wait.Until(() => reason != null && !receiver.IsConnected);
        Assert.Equal("Karşı taraf bağlantıyı kapattı", reason);
    }

    [Fact]
    public void FramesBeforeViewIsReady_AreShownWhenReady()
    {
        var view = NewView(withHandle: false);
        var receiver = NewReceiver(view: view);
        Start(receiver);
        // Waits for three decoded frames and then pauses the stub. During the 500 ms sleep the
        // view still has no handle, so its image must stay null.
        Wait.Until(() => receiver.GetDeltaStatistics().Contains("Frames: 3"));
        _host.Command("pause");
        try
        {
            System.Threading.Thread.Sleep(500);
            Assert.Null(_ui.Run(() => view.Image));

            _ui.Run(() =>
            {
                // Adding the view creates its handle; ProcessBufferedFrames in the same UI call
                // must then show the held frame at 960x600.
                _ui.Form.Controls.Add(view);
                receiver.ProcessBufferedFrames();
            });

            Assert.Equal(new Size(960, 600), _ui.Run(() => view.Image?.Size));
        }
        finally
        {
            _host.Command("resume");
        }
    }

    [Fact]
    public void StalledStream_IsReportedAsFailure()
    {
        var receiver = NewReceiver();
        string reason = null;
        receiver.ConnectionFailed += r => reason = r;
        Start(receiver);
        // After two frames the stub is paused. The receiver then gets up to 80 s to notice the
        // stalled stream, and resume always runs so later tests still get frames.
        Wait.Until(() => receiver.GetDeltaStatistics().Contains("Frames: 2"));

        _host.Command("pause");
        try
        {
            Wait.Until(() => reason != null, 80000);
        }
        finally
        {
            _host.Command("resume");
        }

        Assert.Equal("Görüntü akışı durdu", reason);
        Assert.False(receiver.IsConnected);
    }

    [Fact]
    public void RelayedPeer_Base64Frames_AndPeerLeaving()
    {
        // Komut satırında olmayan bir odada sunucu mesajları iki taraf arasında aktarır
        var sharer = new WebRtcClient("127.0.0.1", 8080, "444555666", "sharer", null, null, null);
        // Answers request-offer with a bare offer. On any message containing START_STREAM it sends
        // one blank 320x200 bitmap, BMP-encoded as base64, in a text "frame" message.
        sharer.TextMessageReceived += msg =>
        {
            string type = JObject.Parse(msg)["type"].ToString();
            if (type == "request-offer") sharer.SendTextAsync("{\"type\":\"offer\"}");
            if (msg.Contains("START_STREAM"))
            {
                var frame = new Bitmap(320, 200);
                using (var ms = new System.IO.MemoryStream())
                {
                    frame.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    sharer.SendTextAsync(new JObject { ["type"] = "frame", ["data"] = Convert.ToBase64String(ms.ToArray()) }.ToString());
                }
            }
        };
        // The result of Wait(10000) is ignored, so the test continues even if the sharer is still
        // connecting.
        sharer.StartAsync().Wait(10000);

        var view = NewView();
        // The room is written with spaces yet must reach the sharer registered as "444555666".
        var receiver = NewReceiver(room: "444 555 666", view: view);
        string reason = null;
        receiver.ConnectionFailed += r => reason = r;
        Start(receiver);

        Assert.True(receiver.IsConnected);
        Wait.Until(() => _ui.Run(() => view.Image?.Size) == new Size(320, 200));

        // Stopping the sharer must raise ConnectionFailed with the "peer left" reason, unlike the
        // "closed" reason from the stub's stop.
        sharer.StopAsync().Wait();

        Wait.Until(() => reason != null);
        Assert.Equal("Karşı taraf bağlantıdan ayrıldı", reason);
    }
}
