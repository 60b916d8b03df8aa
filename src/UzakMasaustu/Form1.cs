/*
 * Runs the viewer side of a remote screen session. On load it registers this machine in the
 * database with a nine-digit room ID, its status, version and IPs, all off the UI thread. Connect
 * turns the typed ID or username into a room ID and builds a ScreenReceiver tied to the picture
 * box. Only after StartReceivingAsync reports a connection does it process buffered frames, start
 * the stats timer and log the session start. Mouse, wheel and key input on the view is scaled to
 * remote pixels and sent as JSON control commands. EndSessionAsync is the single teardown path,
 * and receiver callbacks reach the UI through RunOnUi.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace UzakMasaustu
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// OnConnectionFailed compares the failure reason to this text by value; only an exact
        /// match leads to a reconnect attempt with the same receiver instead of ending the session.
        /// </summary>
        private const string StallReason = "Görüntü akışı durdu";

        /// <summary>
        /// Stays null when the database is unreachable; the connection log then records a fallback
        /// text instead.
        /// </summary>
        private string _myRoomId;
        private bool _dbAvailable;
        /// <summary>
        /// Set as soon as a connection attempt starts and cleared by EndSessionAsync or
        /// FormClosing; a non-null value also blocks a second Connect.
        /// </summary>
        private ScreenReceiver _receiver;
        private string _remoteRoomId;
        /// <summary>
        /// Database row of the current session's start log; -1, or any value not above zero, means
        /// there is nothing to close.
        /// </summary>
        private long _connectionLogId = -1;
        /// <summary>
        /// True only after a connection succeeded, so failure callbacks that arrive while
        /// StartReceivingAsync is still running are ignored by OnConnectionFailed.
        /// </summary>
        private bool _sessionActive;
        // Ekran listesi doldurulurken seçim değişikliği karşıya gönderilmez
        private bool _fillingScreens;
        // Klavye olayları sadece görüntüye tıklandıktan sonra karşıya gider
        private bool _viewHasFocus;

        public Form1()
        {
            // panelTop.Controls is filled only inside InitializeComponent, so the Enter handlers
            // below must be attached after it.
            InitializeComponent();
            // Üst paneldeki bir denetim (metin kutuları, düğmeler, ekran listesi) odaklanınca tuşlar karşıya gitmez
            foreach (Control control in panelTop.Controls) control.Enter += (s, e) => _viewHasFocus = false;
        }

        /// <summary>
        /// This is an async void handler on the UI thread; each await resumes there, so setting
        /// labels between the Task.Run calls is allowed.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            // Veritabanı işlemleri UI thread dışında
            _dbAvailable = await Task.Run(() => DatabaseHelper.CheckConnection());
            // Without a database there is no own ID to show, but a numeric room ID still connects,
            // because only username lookup and logging need the database.
            if (!_dbAvailable)
            {
                lblMyRoomId.Text = "-";
                lblDbStatus.Text = "Veritabanına bağlanılamadı. Oda ID ile bağlanabilirsiniz.";
                return;
            }

            try
            {
                // An exception from the ID lookup or from any of the status writes lands in the
                // catch below, and its message is shown in lblDbStatus.
                _myRoomId = await Task.Run(() => GetOrCreateRoomId());
                lblMyRoomId.Text = FormatRoomId(_myRoomId);
                lblDbStatus.Text = "Çevrimiçi";

                // The lambda is async because the external IP is awaited; Task.Run unwraps it, so
                // the outer await waits for all four writes.
                await Task.Run(async () =>
                {
                    DatabaseHelper.SetStatusForThisMachine("online");
                    DatabaseHelper.SetAppVersionForThisMachine(typeof(Form1).Assembly.GetName().Version.ToString());
                    DatabaseHelper.SetIpsForThisMachine(await IPHelper.GetExternalIpAsync(), IPHelper.GetLocalIp());
                    DatabaseHelper.SetLocalIpsForThisMachine(IPHelper.GetAllLocalIps());
                });
            }
            catch (Exception ex)
            {
                lblDbStatus.Text = "Veritabanı hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Reuses the ID already stored for this machine. Otherwise it draws values in
        /// 100000000..999999999, so the ID always has nine digits, until one is not in use, and
        /// then stores it.
        /// </summary>
        private static string GetOrCreateRoomId()
        {
            string roomId = DatabaseHelper.TryGetRoomIdForThisMachine();
            if (!string.IsNullOrWhiteSpace(roomId)) return roomId;

            var random = new Random();
            do
            {
                roomId = random.Next(100000000, 1000000000).ToString();
            } while (DatabaseHelper.RoomIdExists(roomId));

            DatabaseHelper.UpsertRoomIdForThisMachine(roomId);
            return roomId;
        }

        // 123456789 -> "123 456 789"
        private static string FormatRoomId(string roomId)
        {
            // The group count is the ceiling of length / 3, and the last group takes whatever is
            // left. For "1234567": (7+2)/3 = 3 groups, "123", "456" and "7", giving "123 456 7".
            return string.Join(" ", Enumerable.Range(0, (roomId.Length + 2) / 3)
                .Select(i => roomId.Substring(i * 3, Math.Min(3, roomId.Length - i * 3))));
        }

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            // A non-null receiver means an attempt or a session is already running, so extra
            // clicks do nothing.
            if (_receiver != null) return;

            string input = txtRemoteId.Text.Trim();
            if (input.Length == 0)
            {
                lblStatus.Text = "Lütfen bağlanmak istediğiniz ID'yi veya kullanıcı adını girin.";
                return;
            }

            btnConnect.Enabled = false;
            // Spaces are removed so the grouped form from FormatRoomId, such as "123 456 789", can
            // be typed back in.
            string roomId = input.Replace(" ", "");
            string remoteUsername = null;
            // If anything other than digits remains, the untouched input is treated as a username
            // and looked up in the database.
            if (!roomId.All(char.IsDigit))
            {
                remoteUsername = input;
                roomId = await Task.Run(() => DatabaseHelper.TryGetRoomIdByUsername(input));
                if (roomId == null)
                {
                    lblStatus.Text = "Kullanıcı bulunamadı: " + input;
                    btnConnect.Enabled = true;
                    return;
                }
            }

            string myUsername = null;
            // Both database reads and the network interface scan run on a worker thread.
            // myUsername is assigned inside the lambda and is complete once the await returns. The
            // remote's registered local IP, when known, guides SelectBestLocalIp.
            string preferredLocalIp = await Task.Run(() =>
            {
                if (_dbAvailable) myUsername = DatabaseHelper.TryGetUsernameForThisMachine();
                return IPHelper.SelectBestLocalIp(IPHelper.GetAllLocalIps(), _dbAvailable ? DatabaseHelper.TryGetLocalIpByRoomId(roomId) : null);
            });

            _remoteRoomId = roomId;
            // _myRoomId can be null here when the database was unavailable.
            _receiver = new ScreenReceiver(roomId, pictureBox, _myRoomId, myUsername, txtPassword.Text, preferredLocalIp)
            {
                ViewerForm = this
            };
            _receiver.StatusUpdate += OnStatusUpdate;
            _receiver.ScreensReceived += OnScreensReceived;
            _receiver.ConnectionFailed += OnConnectionFailed;
            _receiver.FirstFrameReceived += () => lblStatus.Text = "İlk görüntü alındı";
            // Disconnect is enabled before the await so the user can cancel a slow attempt; the
            // check after the await detects that.
            btnDisconnect.Enabled = true;

            await _receiver.StartReceivingAsync();
            // The receiver is null here if Disconnect or form closing ran EndSessionAsync during
            // the attempt.
            if (_receiver == null) return;

            if (!_receiver.IsConnected)
            {
                // A rejection gets the password message; any other failure uses the receiver's
                // reason or a default text.
                string message = _receiver.WasRejected
                    ? "Bağlantı kabul edilmedi (şifre yanlış olabilir)."
                    : "Bağlanılamadı: " + (_receiver.LastFailureReason ?? "Bağlanmak istediğiniz bilgisayarın programı açık değil yada interneti yok");
                // A null reason skips the end log, which matches the fact that no start was
                // logged. The message is written after teardown, so it is the last status shown.
                await EndSessionAsync(null, false);
                lblStatus.Text = message;
                return;
            }

            // Buffered frames are processed only after the connection is confirmed, and before the
            // session is marked active.
            _receiver.ProcessBufferedFrames();
            _sessionActive = true;
            statsTimer.Start();
            if (_dbAvailable)
            {
                // A username the user typed is reused; for a numeric ID the remote name is looked
                // up. The returned log ID is what EndSessionAsync needs to close the record.
                remoteUsername = remoteUsername ?? await Task.Run(() => DatabaseHelper.TryGetUsernameByRoomId(roomId));
                _connectionLogId = await Task.Run(() => DatabaseHelper.LogConnectionStart(_myRoomId ?? "Bilinmiyor", roomId, myUsername, remoteUsername));
            }
        }

        private async void btnDisconnect_Click(object sender, EventArgs e)
        {
            // A non-null reason makes EndSessionAsync write the log end, and true tells the remote
            // side.
            await EndSessionAsync("Kullanıcı bağlantıyı kesti", true);
            lblStatus.Text = "Bağlantı kesildi.";
        }

        /// <summary>
        /// Oturumu kapatır; reason null değilse bağlantı kaydının sonu yazılır.
        /// </summary>
        private async Task EndSessionAsync(string reason, bool notifyRemote)
        {
            // _receiver is read and cleared before any await. A second call, click or callback
            // arriving in the meantime sees null and returns, so teardown runs only once.
            var receiver = _receiver;
            if (receiver == null) return;
            _receiver = null;
            _sessionActive = false;
            statsTimer.Stop();
            // Unsubscribing before the stop keeps a screen list that arrives during shutdown from
            // refilling the combo box.
            receiver.UnsubscribeScreensReceived(OnScreensReceived);
            await receiver.StopReceivingAsync(notifyRemote);
            receiver.StatusUpdate -= OnStatusUpdate;

            // The log ID is taken and reset before the awaited write, so each record is closed at
            // most once.
            long logId = _connectionLogId;
            _connectionLogId = -1;
            if (reason != null && logId > 0)
            {
                await Task.Run(() => DatabaseHelper.LogConnectionEnd(logId, reason));
            }

            // Clear can raise SelectedIndexChanged; the flag keeps that from sending a selection
            // command.
            _fillingScreens = true;
            cmbScreens.Items.Clear();
            _fillingScreens = false;
            lblStats.Text = "";
            btnConnect.Enabled = true;
            btnDisconnect.Enabled = false;
        }

        private void OnStatusUpdate(string status)
        {
            // Oturum kapandıktan sonra gelen durumlar sonucu ezmesin
            RunOnUi(() =>
            {
                // This check runs on the UI thread, where _receiver is cleared, so a status posted
                // before teardown but run after it is dropped.
                if (_receiver != null) lblStatus.Text = status;
            });
        }

        private void OnConnectionFailed(string reason)
        {
            // The async lambda becomes an async void Action and runs on the UI thread.
            RunOnUi(async () =>
            {
                // Failures during a connection attempt are left to btnConnect_Click to report, and
                // failures after teardown are ignored.
                if (!_sessionActive || _receiver == null) return;
                if (reason == StallReason)
                {
                    // Aynı alıcı ile yeniden bağlan
                    lblStatus.Text = "Görüntü akışı durdu, yeniden bağlanılıyor...";
                    // The user may disconnect during this await, which is why _receiver is checked
                    // for null again.
                    await _receiver.StartReceivingAsync();
                    if (_receiver == null) return;
                    if (_receiver.IsConnected)
                    {
                        _receiver.ProcessBufferedFrames();
                        return;
                    }
                    // If the reconnect fails, the receiver's reason, or the stall text, becomes
                    // the reason stored in the log and shown in the status.
                    reason = _receiver.LastFailureReason ?? StallReason;
                }

                // Because the reason is non-null, the end of the log is written; the remote side
                // is not notified.
                await EndSessionAsync(reason, false);
                lblStatus.Text = "Bağlantı sona erdi: " + reason;
            });
        }

        private void OnScreensReceived(JArray screens)
        {
            RunOnUi(() =>
            {
                _fillingScreens = true;
                cmbScreens.Items.Clear();
                foreach (var screen in screens)
                {
                    // An object entry shows its name and size; for example
                    // {"name":"Main","width":1920,"height":1080} becomes "Main (1920x1080)". Any
                    // other entry shows its JSON text. The combo index equals the array index.
                    var obj = screen as JObject;
                    cmbScreens.Items.Add(obj == null
                        ? screen.ToString()
                        : $"{obj["name"]} ({obj["width"]}x{obj["height"]})");
                }
                // Setting index 0 raises SelectedIndexChanged while the flag is set, so no command
                // is sent for it.
                if (cmbScreens.Items.Count > 0) cmbScreens.SelectedIndex = 0;
                _fillingScreens = false;
            });
        }

        private void cmbScreens_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is the position in the screens array received from the remote, and
            // that position is what gets sent.
            if (_fillingScreens || cmbScreens.SelectedIndex < 0) return;
            SendControl("SELECT_SCREEN", new JObject { ["index"] = cmbScreens.SelectedIndex });
        }

        /// <summary>
        /// May be called off the UI thread, because RunOnUi handles both cases. A missing field
        /// becomes 0, which leaves the picture box at 0x0.
        /// </summary>
        public void OnMetadataReceived(JObject metadata)
        {
            int width = metadata["imageWidth"]?.Value<int>() ?? 0;
            int height = metadata["imageHeight"]?.Value<int>() ?? 0;
            RunOnUi(() =>
            {
                // Sizing the box to the remote image makes the stretched view 1:1; panelView
                // scrolls when the image is larger than the panel.
                pictureBox.Size = new Size(width, height);
                lblImageSize.Text = $"Uzak ekran: {width}x{height}";
            });
        }

        /// <summary>
        /// TransferStatusUI moves its work onto a UI thread by itself, so this can be called from
        /// any thread.
        /// </summary>
        public void UpdateTransferProgress(int percent, string message)
        {
            TransferStatusUI.Update(percent, message);
        }

        public void ShowTransferPanel(string title, string message)
        {
            TransferStatusUI.Show(title, message);
        }

        private void statsTimer_Tick(object sender, EventArgs e)
        {
            // The timer ticks every 1000 ms and runs only while a session is active.
            if (_receiver != null) lblStats.Text = _receiver.GetDeltaStatistics();
        }

        // Görüntü üzerindeki nokta -> uzak görüntünün pikseli
        private JObject ToRemote(Point point)
        {
            // Until an image size has been received, the box size is used, which makes the mapping
            // 1:1.
            int width = _receiver.ReceivedImageWidth > 0 ? _receiver.ReceivedImageWidth : pictureBox.Width;
            int height = _receiver.ReceivedImageHeight > 0 ? _receiver.ReceivedImageHeight : pictureBox.Height;
            // Integer scaling: with a box 800 wide and an image 1600 wide, x = 100 becomes 100 *
            // 1600 / 800 = 200. Math.Max avoids dividing by zero for a 0x0 box.
            return new JObject
            {
                ["x"] = point.X * width / Math.Max(1, pictureBox.Width),
                ["y"] = point.Y * height / Math.Max(1, pictureBox.Height)
            };
        }

        private void SendControl(string action, JObject data)
        {
            // Commands are dropped without notice while not connected, including during a stall
            // reconnect.
            if (_receiver == null || !_receiver.IsConnected) return;
            var command = new JObject
            {
                ["type"] = "control",
                ["action"] = action,
                ["roomID"] = _remoteRoomId
            };
            // Merge replaces same-named properties, so a key in data could override type, action
            // or roomID.
            command.Merge(data);
            _receiver.SendControlCommand(command.ToString(Newtonsoft.Json.Formatting.None));
        }

        private void pictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_receiver == null) return;
            SendControl("MOUSE_MOVE", ToRemote(e.Location));
        }

        private void pictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (_receiver == null) return;
            // Klavye ve tekerlek olayları formun kendisine gelsin
            _viewHasFocus = true;
            // Clearing ActiveControl and focusing the form takes focus away from the top panel's
            // text boxes, so keys reach Form1_KeyDown instead of typing into them.
            ActiveControl = null;
            Focus();
            var data = ToRemote(e.Location);
            // The button name is lowercased, for example MouseButtons.Left becomes "left".
            data["button"] = e.Button.ToString().ToLowerInvariant();
            SendControl("MOUSE_DOWN", data);
        }

        private void pictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (_receiver == null) return;
            var data = ToRemote(e.Location);
            data["button"] = e.Button.ToString().ToLowerInvariant();
            SendControl("MOUSE_UP", data);
        }

        private void Form1_MouseWheel(object sender, MouseEventArgs e)
        {
            if (!_viewHasFocus || _receiver == null) return;
            // The cursor position is converted into picture box coordinates before scaling, and
            // Delta is sent unchanged.
            var data = ToRemote(pictureBox.PointToClient(MousePosition));
            data["delta"] = e.Delta;
            SendControl("MOUSE_WHEEL", data);
        }

        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_viewHasFocus || _receiver == null) return;
            // KeyCode leaves out modifier flags and is sent as the integer Keys value. Handled
            // keeps the key from acting on the local form.
            SendControl("KEY_DOWN", new JObject { ["keyCode"] = (int)e.KeyCode });
            e.Handled = true;
        }

        private void Form1_KeyUp(object sender, KeyEventArgs e)
        {
            if (!_viewHasFocus || _receiver == null) return;
            SendControl("KEY_UP", new JObject { ["keyCode"] = (int)e.KeyCode });
            e.Handled = true;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Teardown here is synchronous. _receiver is cleared first so callbacks stop, and the
            // stop may take at most 3 seconds. Task.Run keeps the stop's continuations off the
            // blocked UI thread, which avoids a deadlock in Wait.
            var receiver = _receiver;
            _receiver = null;
            statsTimer.Stop();
            if (receiver != null)
            {
                receiver.BeginShutdown();
                Task.Run(() => receiver.StopReceivingAsync(true)).Wait(3000);
                // The log end is written synchronously on the UI thread while the form closes.
                if (_connectionLogId > 0) DatabaseHelper.LogConnectionEnd(_connectionLogId, "Uygulama kapatıldı");
            }
            // Offline is written only if this machine registered an ID at load.
            if (_dbAvailable && _myRoomId != null) DatabaseHelper.SetStatusForThisMachine("offline");
        }

        private void RunOnUi(Action action)
        {
            // Work is dropped once the form is disposed or before its handle exists. On the UI
            // thread it runs at once, which keeps the caller's order.
            if (IsDisposed || !IsHandleCreated) return;
            if (!InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                // BeginInvoke queues the action without waiting, so a background thread never
                // blocks on the UI.
                BeginInvoke(action);
            }
            catch (InvalidOperationException) { } // Form kapanıyor
        }
    }
}
