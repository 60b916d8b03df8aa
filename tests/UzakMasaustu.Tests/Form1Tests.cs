/*
 * Drives a shown Form1 end to end against the shared RemoteHost stub process and the database. The
 * constructor builds a fresh form on the shared UI thread. Each test then waits for the form to
 * show its own room id, fills the id and password boxes and clicks connect. It checks label text,
 * the stub's stdout lines and connection_logs rows. Every control access goes through _ui.Run,
 * while polling with Wait.Until happens on the test thread so the form's message loop keeps
 * running. Taking _host.Mark before an action limits later WaitFor searches to lines that action
 * produced.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UzakMasaustu;
using Xunit;

/// <summary>
/// Joins the "RemoteHost" collection, so this class and ScreenReceiverTests share one stub process
/// instead of each starting their own.
/// </summary>
[Collection("RemoteHost")]
public class Form1Tests : IDisposable
{
    private readonly RemoteHost _host;
    private readonly UiThread _ui = UiThread.Shared;
    private readonly Form1 _form;

    public Form1Tests(RemoteHost host)
    {
        _host = host;
        // Creating and showing the form inside Run makes the UI thread own its handle, which every
        // later Invoke marshals to.
        _form = _ui.Run(() =>
        {
            var form = new Form1();
            form.Show();
            return form;
        });
    }

    public void Dispose()
    {
        // Skips the close when a test has already closed the form itself.
        _ui.Run(() => { if (!_form.IsDisposed) _form.Close(); });
    }

    /// <summary>
    /// Searches nested controls too; indexing [0] throws when no control has that name.
    /// </summary>
    private Control Find(string name) => _ui.Run(() => _form.Controls.Find(name, true)[0]);

    private string TextOf(string name) => _ui.Run(() => Find(name).Text);

    private string MyRoom()
    {
        // Polls up to 15 s until the label shows three groups of three digits, e.g. "123 456 789".
        // On timeout the message includes the label and the database status text.
        Wait.Until(() => Regex.IsMatch(TextOf("lblMyRoomId"), @"^\d{3} \d{3} \d{3}$"), 15000,
            () => TextOf("lblMyRoomId") + " / " + TextOf("lblDbStatus"));
        // Turns "123 456 789" into "123456789", the form the database and the stub log use.
        return TextOf("lblMyRoomId").Replace(" ", "");
    }

    private void Connect(string id, string password)
    {
        // Filling both boxes and clicking happen in one UI call, so the click always sees both new
        // values.
        _ui.Run(() =>
        {
            Find("txtRemoteId").Text = id;
            Find("txtPassword").Text = password;
            ((Button)Find("btnConnect")).PerformClick();
        });
    }

    private void WaitForRemoteScreen(Size size)
    {
        var view = (PictureBox)Find("pictureBox");
        // Compares a nullable Size, so a view with no image never matches; waits up to 20 s.
        Wait.Until(() => _ui.Run(() => view.Image?.Size) == size, 20000);
        Wait.Until(() => TextOf("lblImageSize") == $"Uzak ekran: {size.Width}x{size.Height}");
    }

    [Fact]
    public void Start_RegistersMachine_ShowsRoomId_AndGoesOfflineOnClose()
    {
        string room = MyRoom();

        Assert.Equal(room, DatabaseHelper.TryGetRoomIdForThisMachine());
        // These values are polled rather than asserted once, so they still pass if the database
        // gets them after the room id appears.
        Wait.Until(() => DatabaseHelper.GetStatusForThisMachine() == "online"
            && DatabaseHelper.TryGetAppVersionForThisMachine() == "1.0.0.0"
            && DatabaseHelper.TryGetExternalIpForThisMachine() == "127.0.0.1");
        Assert.Equal(IPHelper.GetLocalIp(), DatabaseHelper.TryGetLocalIpForThisMachine());
        Assert.Equal(IPHelper.GetAllLocalIps(), DatabaseHelper.TryGetLocalIpsForThisMachine());

        _ui.Run(() => _form.Close());

        // Asserted straight after Close with no wait, so the offline status must already be stored
        // when Close returns.
        Assert.Equal("offline", DatabaseHelper.GetStatusForThisMachine());
    }

    [Fact]
    public void ConnectByRoomId_ShowsScreen_AndDisconnectLogsEnd()
    {
        string room = MyRoom();
        int mark = _host.Mark;

        // The id is typed with spaces; the stub's request line in the next steps shows
        // oda=123456789.
        Connect("123 456 789", RemoteHost.Password);

        WaitForRemoteScreen(new Size(960, 600));
        Wait.Until(() => TextOf("lblStats").StartsWith("Frames: "));
        _host.WaitFor(l => l.StartsWith($"[istek] oda=123456789 izleyici oda={room} "), from: mark);
        long logId = 0;
        // Assigns logId inside the lambda and loops until there is an open row (end time NULL)
        // from this room to the stub room. COALESCE turns "no rows" into 0, which keeps waiting.
        Wait.Until(() => (logId = Convert.ToInt64(Db.Scalar("SELECT COALESCE(MAX(id), 0) FROM connection_logs WHERE from_room_id = @p AND to_room_id = @p1 AND connection_end_time IS NULL", room, RemoteHost.Room))) > 0);

        _ui.Run(() => ((Button)Find("btnDisconnect")).PerformClick());

        _host.WaitFor(l => l.StartsWith("[kontrol] VIEWER_DISCONNECT"), from: mark);
        // Reads the reason of that exact row, so older rows between the same rooms cannot satisfy
        // the check.
        Wait.Until(() => "Kullanıcı bağlantıyı kesti".Equals(Db.Scalar("SELECT disconnection_reason FROM connection_logs WHERE id = @p", logId)));
        // Düğme, kayıt yazıldıktan sonra UI iş parçacığında açılır
        Wait.Until(() => _ui.Run(() => Find("btnConnect").Enabled));
    }

    [Fact]
    public void ConnectByUserName_KnownAndUnknown()
    {
        MyRoom();
        // Upserts a room_ids row that maps a username to the stub's room, so connecting by that
        // name can resolve. The duplicate-key clause lets reruns reuse the same machine_key.
        Db.Scalar("INSERT INTO room_ids (machine_key, room_id, username, status) VALUES (@p, @p1, @p2, @p3) " +
            "ON DUPLICATE KEY UPDATE room_id = VALUES(room_id), username = VALUES(username)", "test-uzak", RemoteHost.Room, "uzak_kullanici", "online");

        Connect("yok_boyle_biri", RemoteHost.Password);
        Wait.Until(() => TextOf("lblStatus") == "Kullanıcı bulunamadı: yok_boyle_biri");

        Connect("uzak_kullanici", RemoteHost.Password);
        WaitForRemoteScreen(new Size(960, 600));
    }

    [Fact]
    public void EmptyField_AndWrongPassword_AreTold()
    {
        MyRoom();
        int mark = _host.Mark;

        // A blank id is checked immediately without waiting, so the form must set this status
        // synchronously inside the click.
        Connect("  ", "");
        Assert.Equal("Lütfen bağlanmak istediğiniz ID'yi veya kullanıcı adını girin.", TextOf("lblStatus"));

        Connect(RemoteHost.Room, "0000");
        Wait.Until(() => TextOf("lblStatus") == "Bağlantı kabul edilmedi (şifre yanlış olabilir).", 15000, () => TextOf("lblStatus"));
        // Exactly one request line since the mark: the blank attempt sent nothing and the wrong
        // password sent one.
        Assert.Single(_host.Lines(mark), l => l.StartsWith("[istek]"));
    }

    [Fact]
    public void MouseKeysAndScreenChoice_ReachRemote_InImageCoordinates()
    {
        MyRoom();
        Connect(RemoteHost.Room, RemoteHost.Password);
        WaitForRemoteScreen(new Size(960, 600));
        int mark = _host.Mark;

        // Bir kişi gibi: görüntünün (200, 150) noktasına gidip tıklar ve 'a' tuşuna basar
        Point screen = _ui.Run(() => Find("pictureBox").PointToScreen(new Point(200, 150)));
        // Moves the real pointer to the screen position of point (200, 150) inside the picture
        // box, clicks and presses a. The MOUSE_* lines below are expected to carry the same
        // 200,150, and keyCode 65 for the key.
        Proc.Exec("xdotool", $"mousemove {screen.X} {screen.Y} click 1 key a");

        _host.WaitFor(l => l.StartsWith("[kontrol] MOUSE_MOVE") && l.Contains("\"x\":200,\"y\":150"), from: mark);
        _host.WaitFor(l => l.StartsWith("[kontrol] MOUSE_DOWN") && l.Contains("\"x\":200,\"y\":150,\"button\":\"left\""), from: mark);
        _host.WaitFor(l => l.StartsWith("[kontrol] KEY_DOWN") && l.Contains("\"keyCode\":65"), from: mark);

        // Waits until the screen list has two entries, then picks the second; the stub should log
        // index 1 and switch to a 640x480 image.
        Wait.Until(() => _ui.Run(() => ((ComboBox)Find("cmbScreens")).Items.Count) == 2);
        _ui.Run(() => ((ComboBox)Find("cmbScreens")).SelectedIndex = 1);

        _host.WaitFor(l => l.StartsWith("[kontrol] SELECT_SCREEN") && l.Contains("\"index\":1"), from: mark);
        WaitForRemoteScreen(new Size(640, 480));
    }
}
