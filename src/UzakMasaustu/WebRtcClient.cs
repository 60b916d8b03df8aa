using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace UzakMasaustu
{
    /// <summary>
    /// STAND-IN: bu bir WebRTC yığını değildir. Eşler arası kanal yerine tüm mesajlar (metin, görüntü
    /// kareleri, pano paketleri) sinyal sunucusunun WebSocket bağlantısı üzerinden karşı tarafa gider.
    /// offer/answer el sıkışması bu bağlantı üzerinde taklit edilir.
    /// </summary>
    public class WebRtcClient
    {
        private readonly string _serverIp;
        private readonly int _serverPort;
        private readonly string _roomID;
        private readonly string _role;
        private readonly string _viewerRoomID;
        private readonly string _viewerUsername;
        private readonly string _preferredLocalIp;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private ClientWebSocket _ws;
        /// <summary>
        /// A new one is made for each StartAsync. RunContinuationsAsynchronously keeps StartAsync's
        /// continuation off the receive loop thread.
        /// </summary>
        private TaskCompletionSource<bool> _joined;
        /// <summary>
        /// Written by StopAsync and read on the receive loop thread; when set, a deliberate stop
        /// raises no ConnectionFailed.
        /// </summary>
        private volatile bool _isStopping;

        public event Action<string> StatusUpdate;
        public event Action<string> TextMessageReceived;
        public event Action<byte[]> BinaryMessageReceived;
        public event Action ConnectionEstablished;
        public event Action<string> ConnectionFailed;

        /// <summary>
        /// Becomes true only when an offer has been answered; stop, peer-left or socket loss set it
        /// back to false.
        /// </summary>
        public bool IsConnected { get; private set; }

        public WebRtcClient(string serverIp, int serverPort, string roomID, string role, string viewerRoomID, string viewerUsername, string preferredLocalIp)
        {
            _serverIp = serverIp;
            _serverPort = serverPort;
            _roomID = roomID;
            _role = role;
            _viewerRoomID = viewerRoomID;
            _viewerUsername = viewerUsername;
            _preferredLocalIp = preferredLocalIp;
        }

        /// <summary>
        /// Sinyal sunucusuna bağlanır ve odaya katılır; sunucu "joined" dediğinde tamamlanır.
        /// </summary>
        public async Task StartAsync()
        {
            _isStopping = false;
            _ws = new ClientWebSocket();
            // Created before the loop starts, so a "joined" reply can never arrive before it
            // exists.
            _joined = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _ws.ConnectAsync(new Uri($"ws://{_serverIp}:{_serverPort}/"), CancellationToken.None);
            StatusUpdate?.Invoke($"[WebRTC] Sinyal sunucusuna bağlanıldı ({_serverIp}:{_serverPort})");

            // The loop keeps its own socket reference, so a later StartAsync that replaces _ws
            // does not redirect an older loop.
            var ws = _ws;
            _ = Task.Run(() => ReceiveLoop(ws));

            JObject join = new JObject
            {
                ["type"] = "join",
                ["roomID"] = _roomID,
                ["role"] = _role,
                ["viewerRoomId"] = _viewerRoomID,
                ["viewerUsername"] = _viewerUsername
            };
            await SendTextAsync(join.ToString(Newtonsoft.Json.Formatting.None));
            // Completes when "joined" arrives and throws if the loop ends or fails first.
            await _joined.Task;
            StatusUpdate?.Invoke("[WebRTC] Odaya katılındı: " + _roomID);
        }

        public async Task StopAsync()
        {
            _isStopping = true;
            IsConnected = false;
            var ws = _ws;
            if (ws == null) return;
            try
            {
                // Only the output side is closed. Dispose may then abort the pending receive; the
                // loop's catch absorbs that, and with _isStopping set it raises no failure.
                if (ws.State == WebSocketState.Open)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
            catch { } // Best-effort cleanup
            ws.Dispose();
        }

        public Task SendTextAsync(string text)
        {
            return SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);
        }

        public Task SendBinaryAsync(byte[] data)
        {
            return SendAsync(data, WebSocketMessageType.Binary);
        }

        // ClientWebSocket aynı anda tek gönderime izin verir
        private async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            var ws = _ws;
            // Throws if StartAsync has never assigned a socket.
            if (ws == null) throw new InvalidOperationException("Bağlantı yok");
            // Text and binary sends share this lock, so a frame and a control message never
            // interleave on the socket.
            await _sendLock.WaitAsync();
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoop(ClientWebSocket ws)
        {
            // A message larger than 64 KB takes several receives, gathered in the MemoryStream
            // until EndOfMessage.
            var buffer = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            ms.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                        // A Close frame ends the loop, even if it arrives in the middle of a
                        // message.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        // Binary listeners run synchronously on this loop, and text handling is
                        // awaited, so no message is read until the previous one is handled.
                        if (result.MessageType == WebSocketMessageType.Binary)
                            BinaryMessageReceived?.Invoke(ms.ToArray());
                        else
                            await HandleTextAsync(Encoding.UTF8.GetString(ms.ToArray()));
                    }
                }
            }
            catch (Exception ex)
            {
                _joined?.TrySetException(ex);
            }
            // Runs on every exit; if "joined" was already set this has no effect, so it fails only
            // a StartAsync still waiting.
            _joined?.TrySetException(new WebSocketException("Sinyal sunucusu bağlantıyı kapattı"));
            // Socket loss is reported as ConnectionFailed unless StopAsync caused it.
            if (!_isStopping)
            {
                IsConnected = false;
                ConnectionFailed?.Invoke("Sunucu bağlantısı koptu");
            }
        }

        private async Task HandleTextAsync(string text)
        {
            string type = null;
            // Text that does not parse, or has no type, leaves type null and goes to
            // TextMessageReceived.
            try { type = JObject.Parse(text)["type"]?.ToString(); } catch { }

            if (type == "joined")
            {
                _joined.TrySetResult(true);
            }
            else if (type == "offer")
            {
                // The answer carries the preferred local IP as "candidate"; it may be null.
                JObject answer = new JObject
                {
                    ["type"] = "answer",
                    ["candidate"] = _preferredLocalIp
                };
                await SendTextAsync(answer.ToString(Newtonsoft.Json.Formatting.None));
                // IsConnected is set only after the answer is sent; if the send throws, the
                // exception ends the receive loop, which then reports a lost connection.
                IsConnected = true;
                ConnectionEstablished?.Invoke();
            }
            else if (type == "peer-left")
            {
                IsConnected = false;
                if (!_isStopping) ConnectionFailed?.Invoke("Karşı taraf bağlantıdan ayrıldı");
            }
            else
            {
                // Any other text is passed on unchanged to the listeners.
                TextMessageReceived?.Invoke(text);
            }
        }
    }
}
