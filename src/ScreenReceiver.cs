/*
 * Acts as the viewer side of a remote screen session. It connects to a sharer through a
 * WebRtcClient, draws the image frames it receives into a PictureBox, and moves clipboard text and
 * files in both directions. StartReceivingAsync creates the client and wires its status, text and
 * binary events to HandleRelayMessage and to a throttled frame path. It then waits for the
 * transport, asks RequestConfirm, sends a request-offer and polls until ConnectionEstablished
 * fires, after which clipboard monitoring and the frame timeout timer start. A file clipboard
 * transfer is a handshake of pending notice, paste request, sync-start and binary packet.
 * StopReceivingAsync tears everything down and is reached from failures, rejections, remote stop
 * commands and the timeout timer, while _isStopping silences the status, text and binary handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UzakMasaustu;

public class ScreenReceiver
{
    /// <summary>
    /// Read once when the class is first used. When the SignalingServerIp app setting is absent,
    /// the literal fallback is used. Together with ServerPort, it is passed to every WebRtcClient
    /// that StartReceivingAsync creates.
    /// </summary>
    private static readonly string ServerIp = System.Configuration.ConfigurationManager.AppSettings["SignalingServerIp"] ?? "203.0.113.10";
    private const int ServerPort = 8080;

    /// <summary>
    /// Holds the sharer's room ID with every space removed by the constructor, so "123 456" becomes
    /// "123456". It goes into every JSON message this class sends.
    /// </summary>
    private readonly string _roomID;
    private readonly string _viewerRoomID;
    private readonly string _viewerUsername;
    private readonly string _viewerPassword;
    /// <summary>
    /// Trimmed, or null when blank, and only forwarded to the WebRtcClient constructor.
    /// </summary>
    private readonly string _preferredLocalIp;
    /// <summary>
    /// Becomes true only when the first binary message arrives, not when signalling completes. It
    /// gates clipboard sending, file transfer, paste requests and the frame timeout check, and it
    /// is cleared on failure and in StopReceivingAsync.
    /// </summary>
    private bool _isConnected = false;
    private WebRtcClient _webrtc;
    /// <summary>
    /// Set by BeginShutdown and StopReceivingAsync and reset at the start of StartReceivingAsync.
    /// The client handlers and both draw methods return early while it is true, so callbacks that
    /// arrive late do nothing.
    /// </summary>
    private bool _isStopping = false;
    /// <summary>
    /// The three handlers are kept in fields so StopReceivingAsync can remove the exact delegate
    /// instances it added. A new lambda would not match and could not be unsubscribed.
    /// </summary>
    private Action<string> _webrtcStatusHandler;
    private Action<string> _webrtcTextHandler;
    private Action<byte[]> _webrtcBinaryHandler;
    /// <summary>
    /// Created lazily by whichever path first needs it: connection setup, incoming clipboard text,
    /// a file transfer or preview. StopReceivingAsync detaches its events and sets the field back
    /// to null.
    /// </summary>
    private ClipboardManager _clipboardManager;

    // Bağlantı kuruldu mu?
    private bool _connectionEstablished = false;
    /// <summary>
    /// Makes sure START_STREAM goes out only once per connection attempt, even if
    /// ConnectionEstablished fires more than once. Both StartReceivingAsync and StopReceivingAsync
    /// reset it.
    /// </summary>
    private bool _startStreamSent = false;

    // Görüntü önizleme PictureBox
    private readonly PictureBox _displayBox;

    // FPS log hızı sınırlama zamanı
    private long _lastFrameLogTicks = 0;

    // Render throttling - minimum interval between renders
    private long _lastRenderTicks = 0;
    /// <summary>
    /// 0 means no render is queued. 1 means a thread pool render is pending or running. The binary
    /// handler claims it with CompareExchange and clears it in a finally block.
    /// </summary>
    private int _renderInProgress = 0; // Interlocked flag
    /// <summary>
    /// A binary frame that arrives within 33 ms of the last accepted render is dropped. This caps
    /// rendering at about 1000 / 33 ≈ 30 frames per second.
    /// </summary>
    private const int MinFrameIntervalMs = 33; // ~30fps max render rate

    // Frame timeout detection
    private long _lastFrameReceivedTicks = 0;
    /// <summary>
    /// Calls CheckFrameTimeout on a thread pool thread every 2000 ms while a connection is active.
    /// </summary>
    private System.Threading.Timer _frameTimeoutTimer;
    /// <summary>
    /// Compared against _lastFrameReceivedTicks. Every binary message refreshes that value, and so
    /// do the start and end of an incoming clipboard transfer.
    /// </summary>
    private const int FrameTimeoutSeconds = 60; // 60 saniye frame alınamazsa bağlantı donmuş
    /// <summary>
    /// Written from the text handler and from HandleIncomingClipboardPacket, and read on the timer
    /// thread. Marking it volatile keeps each thread reading the current value.
    /// </summary>
    private volatile bool _isClipboardTransferInProgress = false; // Clipboard transfer sırasında timeout'u engelle
    
    // Frame statistics logging
    private long _framesReceived = 0;
    /// <summary>
    /// Zero means ConnectionEstablished has not fired yet. GetDeltaStatistics reports that case
    /// instead of computing rates.
    /// </summary>
    private long _streamStartTicks = 0;
    /// <summary>
    /// Used only by GetDeltaStatistics to estimate how many frames should have arrived. It does not
    /// limit sending or rendering.
    /// </summary>
    private const int FPS_TARGET = 15;

    // Pending remote file paths - received from Sharer's clipboard-files-pending message
    private string[] _pendingRemoteFilePaths = null;

    // Frame buffering - PictureBox hazır olmadan gelen kareleri tut, hazır olunca göster
    private Queue<byte[]> _frameBuffer = new Queue<byte[]>(5); // Max 5 buffered frames
    /// <summary>
    /// Caps the queue of frames kept while the PictureBox has no window handle. When the cap is
    /// reached, the oldest frame is discarded first.
    /// </summary>
    private const int MaxBufferedFrames = 5;
    /// <summary>
    /// Set by ProcessBufferedFrames and cleared by StopReceivingAsync, so a reconnect starts in the
    /// not-ready state.
    /// </summary>
    private bool _formLoadedAndReady = false;
    
    // UI throttling - kuyruk dolmasını engelle
    private int _pendingUIUpdates = 0;
    /// <summary>
    /// Limits how many decoded frames may be posted to the UI thread and not yet run. A frame that
    /// would make it nine is disposed instead of queued.
    /// </summary>
    private const int MaxPendingUIUpdates = 8;
    
    // İlk frame alındığını takip et
    private bool _firstFrameReceived = false;
    /// <summary>
    /// Carries every progress, error and diagnostic message this class produces, including relayed
    /// client status while not stopping.
    /// </summary>
    public event Action<string> StatusUpdate;
    /// <summary>
    /// Raised with the "list" array of a "screens" message, and only when that field really is a
    /// JSON array.
    /// </summary>
    public event Action<JArray> ScreensReceived;
    public event Action<int, int> MetadataReceived; // ImageWidth, ImageHeight event
    /// <summary>
    /// Raised for transport failures, a rejection reason from the client, remote STOP_ALL or
    /// STOP_STREAM commands, and a frame timeout.
    /// </summary>
    public event Action<string> ConnectionFailed;
    /// <summary>
    /// Raised when the first frame is drawn. _firstFrameReceived is never reset, so it fires once
    /// for the lifetime of this instance, even across reconnects.
    /// </summary>
    public event Action FirstFrameReceived;
    /// <summary>
    /// Awaited after the transport starts and before request-offer is sent. A false result marks
    /// the attempt as rejected and stops it. When null, no confirmation is asked for.
    /// </summary>
    public Func<Task<bool>> RequestConfirm { get; set; }
    
    // Sharer'dan alınan görüntü boyutları (mouse koordinatları için)
    public int ReceivedImageWidth { get; private set; } = 0;
    /// <summary>
    /// Updated both from "metadata" messages and from the size of each drawn frame. Whichever
    /// happened last wins.
    /// </summary>
    public int ReceivedImageHeight { get; private set; } = 0;

    /// <summary>
    /// Reflects the client's own connection state. This differs from _isConnected, which waits for
    /// the first binary message.
    /// </summary>
    public bool IsConnected => _webrtc != null && _webrtc.IsConnected;
    /// <summary>
    /// Holds the most recent non-rejection failure text. It is cleared at the start of each
    /// connection attempt.
    /// </summary>
    public string LastFailureReason { get; private set; }
    /// <summary>
    /// Optional form. When set, it receives metadata, incoming transfer progress and the transfer
    /// panel call made before a paste request.
    /// </summary>
    public Form1 ViewerForm { get; set; }
    /// <summary>
    /// When true, every drawn frame resizes the PictureBox to the frame's pixel size.
    /// </summary>
    public bool AllowResizeToImage { get; set; } = true;
    /// <summary>
    /// Set by the client's rejection reason, a CONNECTION_REJECTED control message, or a false
    /// RequestConfirm. It ends the wait loop early and suppresses the final "stopped" status so the
    /// rejection message stays last.
    /// </summary>
    public bool WasRejected { get; private set; }
    
    /// <summary>
    /// Uygulama kapanırken çağrılmalı - tüm background işlemlerini iptal et
    /// </summary>
    public void BeginShutdown()
    {
        // Only raises the flag. The client keeps running until StopReceivingAsync, and a later
        // StartReceivingAsync clears the flag again.
        _isStopping = true;
    }

    public void UnsubscribeScreensReceived(Action<JArray> handler)
    {
        ScreensReceived -= handler;
    }

    /// <summary>
    /// FPS ve skip istatistiklerini al
    /// </summary>
    public string GetDeltaStatistics()
    {
        // _streamStartTicks is set when ConnectionEstablished fires, so before that there is
        // nothing to measure.
        if (_streamStartTicks == 0) return "Stream başlamadı";
        
        double elapsedSeconds = (DateTime.UtcNow.Ticks - _streamStartTicks) / (double)TimeSpan.TicksPerSecond;
        // For example, 10 s elapsed × 15 gives 150 expected frames. With 120 received, dropped is
        // 30 and the skip rate is 20.0%. Receiving more than expected clamps dropped to 0. The
        // count includes frames the render throttle discarded, because counting happens before
        // throttling.
        long expectedFrames = (long)(elapsedSeconds * FPS_TARGET);
        long dropped = Math.Max(0, expectedFrames - _framesReceived);
        
        double skipRate = expectedFrames > 0 ? (dropped * 100.0) / expectedFrames : 0;
        
        return $"Frames: {_framesReceived} received / {expectedFrames} expected | Skip Rate: {skipRate:F1}% | Uptime: {elapsedSeconds:F1}s";
    }

    /// <summary>
    /// Form hazır olduğunda buffer'daki en son kareyi göster
    /// </summary>
    public void ProcessBufferedFrames()
    {
        // Marks the form as ready before draining, so the flag is set even when the buffer is
        // empty.
        _formLoadedAndReady = true;
        // Shares its lock with the enqueue in DrawFrameFromBytes and the clear in
        // StopReceivingAsync, so draining never races with buffering.
        lock (_frameBuffer)
        {
            if (_frameBuffer.Count == 0) return;

            byte[] latestFrame = null;
            // Empties the whole queue and keeps only the last item. With three buffered frames,
            // only the third is drawn and the older two are discarded.
            while (_frameBuffer.Count > 0)
            {
                latestFrame = _frameBuffer.Dequeue();
            }

            if (latestFrame != null && latestFrame.Length != 0)
            {
                StatusUpdate?.Invoke($"[Receiver] Buffered frame gösterildi ({latestFrame.Length} bytes)");
                // Called while the lock is held. C# locks are reentrant, so if the box still has
                // no handle, DrawFrameFromBytes can put the frame back into the queue on this same
                // thread without deadlocking.
                DrawFrameFromBytes(latestFrame);
            }
        }
    }

    // Viewer'ın kendi Room ID'si ile opsiyonel bağlantı başlatma bilgisi
    public ScreenReceiver(string roomID, PictureBox displayBox, string viewerRoomID = null, string viewerUsername = null, string viewerPassword = null, string preferredLocalIp = null)
    {
        // A null roomID throws here. The optional values instead stay null when null or blank, and
        // blank text becomes null after trimming.
        _roomID = roomID.Replace(" ", "");
        _viewerRoomID = viewerRoomID?.Replace(" ", "");
        // Normalizing blanks to null lets the request-offer builder simply omit the credential
        // fields.
        _viewerUsername = string.IsNullOrWhiteSpace(viewerUsername) ? null : viewerUsername.Trim();
        _viewerPassword = string.IsNullOrWhiteSpace(viewerPassword) ? null : viewerPassword.Trim();
        _preferredLocalIp = string.IsNullOrWhiteSpace(preferredLocalIp) ? null : preferredLocalIp.Trim();
        _displayBox = displayBox;
    }
    
    public async Task StartReceivingAsync()
    {
        // _isConnected only becomes true after a frame arrives, so a second call made during the
        // handshake is not blocked here.
        if (_isConnected) return;

        // Eski WebRTC client varsa düzgün temizle
        if (_webrtc != null)
        {
            // Stops a client left over from an earlier attempt. If StopAsync throws, the exception
            // is swallowed and the field is overwritten below anyway.
            try
            {
                await _webrtc.StopAsync();
                _webrtc = null;
            }
            catch { } // Best-effort cleanup
        }

        // Resets all per-attempt state so flags from a previous session, such as a rejection or a
        // sent START_STREAM, cannot leak into this attempt.
        _isConnected = false;
        _connectionEstablished = false;
        _startStreamSent = false;
        LastFailureReason = null;
        WasRejected = false;
        _isStopping = false;
        
        try
        {
            // WebRTC client oluştur (viewer)
            _webrtc = new WebRtcClient(ServerIp, ServerPort, _roomID, "viewer", _viewerRoomID, _viewerUsername, _preferredLocalIp);
            _webrtcStatusHandler = s =>
            {
                if (_isStopping) return;
                StatusUpdate?.Invoke(s);
            };
            _webrtcTextHandler = msg =>
            {
                if (_isStopping) return;
                HandleRelayMessage(msg);
            };
            // Runs for each binary message on the client's callback thread. Flipping _isConnected
            // on the first message is what enables clipboard sync and the frame timeout check.
            _webrtcBinaryHandler = data =>
            {
                if (_isStopping) return;
                if (!_isConnected)
                {
                    _isConnected = true;
                }

                // The timestamp is refreshed before the message is classified, so clipboard
                // packets also count as activity for the frame timeout.
                _lastFrameReceivedTicks = System.DateTime.UtcNow.Ticks;

                // Binary clipboard packet - file clipboard sync
                if (ClipboardFileTransfer.IsClipboardPacket(data))
                {
                    HandleIncomingClipboardPacket(data);
                    return;
                }
                
                // Counted before the throttle checks, so the statistics reflect arrivals rather
                // than renders.
                Interlocked.Increment(ref _framesReceived);

                if (data == null || data.Length == 0) return;

                // ASYNC GÖRÜNTÜ İŞLEME: Main loop'u bloklamasın
                long nowTicks = DateTime.UtcNow.Ticks;
                
                // Render throttling - drop frames if arriving too quickly
                long minInterval = TimeSpan.FromMilliseconds(MinFrameIntervalMs).Ticks;
                // Suppose a render is accepted at t = 0 ms. A frame at 20 ms is dropped because 20
                // < 33, and one at 40 ms passes. Dropped frames are not buffered, because newer
                // frames replace them.
                if (nowTicks - _lastRenderTicks < minInterval)
                {
                    // Skip this frame - just ignore (no need to buffer since new frames will come)
                    return;
                }
                
                // Only start new render if none in progress
                if (Interlocked.CompareExchange(ref _renderInProgress, 1, 0) != 0)
                {
                    // Already rendering - skip this frame (render loop is slow)
                    return;
                }
                
                // The timestamp is updated only after the flag is claimed, so dropped frames do
                // not push the throttle window forward.
                _lastRenderTicks = nowTicks;
                
                // Decoding runs on the thread pool so the client's receive path is not blocked by
                // image work.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        DrawFrameFromBytes(data);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The flag is cleared in finally, so a decode exception cannot block
                        // rendering permanently. DrawFrameFromBytes returns after posting to the
                        // UI thread, and _pendingUIUpdates limits that UI backlog separately.
                        Interlocked.Exchange(ref _renderInProgress, 0);
                    }
                });
            };
            // Subscribes the stored delegates so StopReceivingAsync can remove these exact
            // instances.
            _webrtc.StatusUpdate += _webrtcStatusHandler;
            _webrtc.TextMessageReceived += _webrtcTextHandler;
            _webrtc.BinaryMessageReceived += _webrtcBinaryHandler;
            // Raised by the client once the peer connection is up. It sets the flag polled by the
            // wait loop below and restarts the frame statistics.
            _webrtc.ConnectionEstablished += async () =>
            {
                StatusUpdate?.Invoke($"[Viewer] ConnectionEstablished event tetiklendi! _startStreamSent={_startStreamSent}");
                
                _connectionEstablished = true;
                
                // Start frame statistics tracking
                _streamStartTicks = System.DateTime.UtcNow.Ticks;
                _framesReceived = 0;
                
                // START_STREAM bir kez gönder
                if (!_startStreamSent)
                {
                    // The flag is set before the await, so if this handler fires again during the
                    // send it takes the else branch instead of sending twice.
                    _startStreamSent = true;
                    StatusUpdate?.Invoke("[Viewer] ICE Connection Established - START_STREAM gönderiliyor");
                    
                    // START_STREAM gönder
                    JObject startStream = new JObject
                    {
                        ["type"] = "control",
                        ["action"] = "START_STREAM",
                        ["roomID"] = _roomID
                    };
                    
                    try
                    {
                        // A failed START_STREAM send is only reported. The connection is not torn
                        // down because of it.
                        await _webrtc.SendTextAsync(startStream.ToString());
                        StatusUpdate?.Invoke("[Viewer] START_STREAM başarıyla gönderildi");
                    }
                    catch (Exception ex)
                    {
                        StatusUpdate?.Invoke("[Viewer] START_STREAM gönderme hatası: " + ex.Message);
                    }
                }
                else
                {
                    StatusUpdate?.Invoke("[Viewer] Connection established (START_STREAM zaten gönderildi)");
                }
            };
            _webrtc.ConnectionFailed += reason =>
            {
                if (!_isStopping)
                {
                    _isConnected = false;

                    // Only this exact reason text counts as a rejection. In that case WasRejected
                    // is set and LastFailureReason is left unchanged. Any other reason is recorded
                    // as the failure.
                    if (reason == "Bağlantı kabul edilmedi")
                    {
                        WasRejected = true;
                        StatusUpdate?.Invoke(reason);
                        ConnectionFailed?.Invoke(reason);
                    }
                    else
                    {
                        LastFailureReason = reason;
                        StatusUpdate?.Invoke("[Viewer] Bağlantı Hatası: " + reason);
                        ConnectionFailed?.Invoke(reason);
                    }

                    // The returned task is not awaited here, so the handler returns while teardown
                    // continues on its own.
                    StopReceivingAsync();
                }
            };
            
            // WebRTC'yi başlat (15 saniye timeout)
            StatusUpdate?.Invoke("[Viewer] WebRTC başlatılıyor. Oda: " + _roomID);
            
            // StartAsync'i task olarak al, sonra timeout ile wrap et
            var startTask = _webrtc.StartAsync();
            // Races StartAsync against a 15 s delay. WhenAny does not cancel StartAsync, which may
            // still be running when the timeout branch stops the client.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
            
            // İlk tamamlanan task'ı bekle
            var completedTask = await Task.WhenAny(startTask, timeoutTask);
            
            if (completedTask == timeoutTask)
            {
                // Timeout oldu - StartAsync hala çalışıyor
                StatusUpdate?.Invoke("[Viewer] TIMEOUT: Bağlanmak istediğiniz bilgisayarın programı açık değil yada interneti yok");
                _isConnected = false;
                await StopReceivingAsync();
                return; // Hata olsa bile exception throw ETME, sessiz bırak
            }
            else
            {
                // StartAsync başarıyla tamamlandı veya exception ile hata döndü
                try
                {
                    // Awaiting a task that has already finished rethrows any exception it stored,
                    // which the catch below turns into a reported failure.
                    await startTask;
                }
                catch (Exception ex)
                {
                    StatusUpdate?.Invoke("[Viewer] WebRTC başlatma hatası: " + ex.GetType().Name + " - " + ex.Message);
                    LastFailureReason = ex.Message;
                    _isConnected = false;
                    await StopReceivingAsync();
                    return; // Hata olsa bile exception throw ETME, sessiz bırak
                }
            }
            
            StatusUpdate?.Invoke("Bağlantı kuruluyor");
            
            // Viewer'a bağlantı isteği gönder ve cevap bekle
            if (RequestConfirm != null)
            {
                // Asked only after the transport is up, so a refusal still tears down a started
                // client.
                bool allowed = await RequestConfirm();
                if (!allowed)
                {
                    WasRejected = true;
                    StatusUpdate?.Invoke("[Viewer] Karşı taraf bağlantıyı red etti");
                    await StopReceivingAsync();
                    return;
                }
            }

            // Asks the sharer for an offer. When no viewer room ID was given, a fixed placeholder
            // text is sent in its place.
            JObject connectRequest = new JObject
            {
                ["type"] = "request-offer",
                ["roomID"] = _roomID,
                ["viewerRoomId"] = _viewerRoomID ?? "Bilinmiyor"
            };

            // Credentials are added only when present, so the message carries no empty username or
            // password fields.
            if (!string.IsNullOrWhiteSpace(_viewerUsername))
            {
                connectRequest["viewerUsername"] = _viewerUsername;
            }

            if (!string.IsNullOrWhiteSpace(_viewerPassword))
            {
                connectRequest["viewerPassword"] = _viewerPassword;
            }
            
            await _webrtc.SendTextAsync(connectRequest.ToString());
            
            StatusUpdate?.Invoke("Bağlantı isteği gönderildi, cevap bekleniyor");
            
            // İstek zaman aşımı (60 saniye)
            var requestOfferTimeout = Task.Delay(TimeSpan.FromSeconds(60));
            // ConnectionEstablished is an event, so its effect is polled every 100 ms. The loop
            // also ends on stop or rejection, and it races a 60 s delay.
            var connectedTask = Task.Run(async () =>
            {
                while (!_connectionEstablished && !_isStopping && !WasRejected)
                {
                    await Task.Delay(100);
                }
                return _connectionEstablished;
            });

            // İlk tamamlanan task'ı bekle
            var completedTaskAfterOffer = await Task.WhenAny(requestOfferTimeout, connectedTask);
            
            // A rejection is checked first so the method returns quietly instead of throwing a
            // timeout.
            if (WasRejected)
            {
                StatusUpdate?.Invoke("Bağlantı kabul edilmedi");
                return;
            }
            
            if (!_connectionEstablished)
            {
                // The TimeoutException is caught by the outer catch, which reports it again,
                // stores ex.Message in LastFailureReason and calls StopReceivingAsync.
                if (completedTaskAfterOffer == requestOfferTimeout)
                {
                    string timeoutErrorMsg = "Bağlanmak istediğiniz bilgisayarın programı açık değil yada interneti yok";
                    StatusUpdate?.Invoke(timeoutErrorMsg);
                    LastFailureReason = timeoutErrorMsg;
                    throw new TimeoutException(timeoutErrorMsg);
                }
                else
                {
                    // Eğer bağlantı kurulmadıysa ama hata da yoksa sessiz çık
                    if (_isStopping)
                    {
                        return;
                    }
                    // Reached when the wait loop ended without a connection while not stopping.
                    // The outer catch handles it like the timeout.
                    throw new Exception("ICE bağlantısı kurulamadı");
                }
            }
            
            StatusUpdate?.Invoke("Kuruluyor, lütfen bekleyin...");

            // Clipboard sync
            try
            {
                // Any failure in setting up the clipboard is swallowed, so screen viewing
                // continues without clipboard sync.
                if (_clipboardManager == null)
                {
                    _clipboardManager = new ClipboardManager();
                }

                // Subscribed with method groups. Delegates built from the same method and target
                // compare equal, so the unsubscribes in StopReceivingAsync remove them.
                _clipboardManager.ClipboardTextChanged += OnClipboardTextChanged;
                _clipboardManager.ClipboardFilesChanged += OnClipboardFilesChanged;
                _clipboardManager.StartMonitoring();
            }
            catch (Exception)
            {
            }

            // Frame timeout timer başlat
            StartFrameTimeoutTimer();
        }
        catch (Exception ex)
        {
            // Catches every failure thrown above, picks one of two status texts based on the
            // message, records the message and tears down so no blank display is left behind.
            if (ex.Message.Contains("Zaman a��m�"))
            {
                StatusUpdate?.Invoke("Ba�lant� Hatas�: Ba�land���n�z bilgisayar�n program� a��k de�il yada interneti yok");
            }
            else
            {
                StatusUpdate?.Invoke("Ba�lant� Hatas�: " + ex.Message);
            }
            LastFailureReason = ex.Message;
            _isConnected = false;
            await StopReceivingAsync(); // Temiz et, blank picturebox kalmasın
        }
    }
    
    /// <summary>
    /// Order matters. The flags are set first so any in-flight handlers exit, then the buffer,
    /// timer, clipboard and client are released. notifyRemote sends VIEWER_DISCONNECT before the
    /// client is stopped.
    /// </summary>
    public async Task StopReceivingAsync(bool notifyRemote = false)
    {
        _isStopping = true;
        _isConnected = false;
        _connectionEstablished = false;
        _startStreamSent = false;

        // Reconnect sonrasında eski buffer'da kalan eski frame'ler görülmesin.
        _formLoadedAndReady = false;
        // Clears buffered frames under the same lock used by the enqueue and drain code, so frames
        // from before a reconnect are never shown afterwards.
        lock (_frameBuffer)
        {
            _frameBuffer.Clear();
        }
        
        // Frame timeout timer durdur
        StopFrameTimeoutTimer();

        try
        {
            // Detaches and releases the clipboard manager. Any exception is swallowed so the
            // client still gets stopped.
            if (_clipboardManager != null)
            {
                _clipboardManager.ClipboardTextChanged -= OnClipboardTextChanged;
                _clipboardManager.ClipboardFilesChanged -= OnClipboardFilesChanged;
                _clipboardManager.StopMonitoring();
                _clipboardManager = null;
            }
        }
        catch { } // Best-effort cleanup

        try
        {
            if (_webrtc != null)
            {
                try
                {
                    // Handlers are removed before StopAsync, so messages arriving during shutdown
                    // no longer reach this instance.
                    if (_webrtcStatusHandler != null) _webrtc.StatusUpdate -= _webrtcStatusHandler;
                    if (_webrtcTextHandler != null) _webrtc.TextMessageReceived -= _webrtcTextHandler;
                    if (_webrtcBinaryHandler != null) _webrtc.BinaryMessageReceived -= _webrtcBinaryHandler;
                }
                catch { } // Best-effort cleanup

                if (notifyRemote)
                {
                    try
                    {
                        JObject disconnect = new JObject
                        {
                            ["type"] = "control",
                            ["action"] = "VIEWER_DISCONNECT",
                            ["roomID"] = _roomID,
                            ["viewerRoomId"] = _viewerRoomID ?? string.Empty
                        };
                        // The disconnect notice gets at most 500 ms. WhenAny does not cancel the
                        // send, it only stops waiting for it.
                        var sendTask = _webrtc.SendTextAsync(disconnect.ToString());
                        await Task.WhenAny(sendTask, Task.Delay(500));
                    }
                    catch { } // Best-effort cleanup
                }

                // StopAsync gets at most 2 s. The field is then nulled whether or not it finished,
                // so a slow stop cannot block the caller.
                var stopTask = _webrtc.StopAsync();
                await Task.WhenAny(stopTask, Task.Delay(2000));
                _webrtc = null;
            }
        }
        catch { } // Best-effort cleanup

        // Skipped after a rejection so the rejection message remains the last status shown.
        if (!WasRejected)
            StatusUpdate?.Invoke("Bağlantı durduruldu.");
    }

    // Kontrol komutlarını gönder (relay sunucu üzerinden)
    public void SendControlCommand(string jsonCommand)
    {
        // Fire-and-forget. The call does nothing when there is no client, and a send failure is
        // only reported through StatusUpdate.
        if (_webrtc != null)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _webrtc.SendTextAsync(jsonCommand);
                }
                catch (Exception ex)
                {
                    StatusUpdate?.Invoke("Kontrol komutu gönderilemedi: " + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// Builds placeholder entries for the given names in a temp folder and places them on the local
    /// clipboard as a file drop list. Every exception is swallowed.
    /// </summary>
    private void PrepareLocalClipboardPreview(string[] names)
    {
        try
        {
            if (names == null || names.Length == 0)
            {
                return;
            }

            string previewRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UzakMasaustu_Preview");
            // The preview folder is deleted recursively on each call, so placeholders from an
            // earlier call never mix with new ones.
            if (System.IO.Directory.Exists(previewRoot))
            {
                System.IO.Directory.Delete(previewRoot, true);
            }

            System.IO.Directory.CreateDirectory(previewRoot);
            List<string> paths = new List<string>();

            foreach (string name in names)
            {
                string p = System.IO.Path.Combine(previewRoot, name);
                // A name is treated as a file when it contains a dot or has no whitespace, so
                // "report.pdf" and "notes" become files. Only a name with whitespace and no dot,
                // such as "My Folder", becomes a directory.
                if (name.Contains(".") || !name.Any(char.IsWhiteSpace))
                {
                    // Files are created empty. They are only names for the clipboard, not content.
                    System.IO.File.WriteAllBytes(p, new byte[0]);
                }
                else
                {
                    System.IO.Directory.CreateDirectory(p);
                }

                paths.Add(p);
            }

            // Created here if needed, because a preview can happen before connection setup has
            // made one.
            if (_clipboardManager == null)
            {
                _clipboardManager = new ClipboardManager();
            }

            _clipboardManager.SetClipboardFileDropList(paths);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Dispatches one JSON text message by its "type" field. Unknown types are ignored. Any parse
    /// or handling error is reported together with the message's first 100 characters.
    /// </summary>
    private void HandleRelayMessage(string json)
    {
        try
        {
            JObject obj = JObject.Parse(json);
            // A message without "type" throws here and ends up in the outer catch.
            string type = obj["type"].ToString();

            if (type == "metadata")
            {
                // Metadata event (görüntü boyutları)
                try
                {
                    // Missing fields fall back to 0 or 1.0. Metadata with a non-positive width or
                    // height is ignored entirely.
                    int imageWidth = obj["imageWidth"]?.Value<int>() ?? 0;
                    int imageHeight = obj["imageHeight"]?.Value<int>() ?? 0;
                    double dpiScaling = obj["dpiScaling"]?.Value<double>() ?? 1.0;
                    
                    if (imageWidth > 0 && imageHeight > 0)
                    {
                        ReceivedImageWidth = imageWidth;
                        ReceivedImageHeight = imageHeight;
                        StatusUpdate?.Invoke($"[Viewer] Görüntü metadata alındı: {imageWidth}x{imageHeight}, scaling={dpiScaling:F2}");
                        MetadataReceived?.Invoke(imageWidth, imageHeight);

                        // Form1'e metadata'yı ilet (async update için)
                        if (ViewerForm != null && !ViewerForm.IsDisposed && ViewerForm.IsHandleCreated)
                        {
                            ViewerForm.OnMetadataReceived(obj);
                        }
                    }
                }
                catch (Exception ex)
                {
                    StatusUpdate?.Invoke("[Viewer] Metadata parse hatası: " + ex.Message);
                }
            }
            else if (type == "frame")
            {
                // Base64 frames inside JSON are decoded on the thread pool. Unlike binary frames,
                // they pass through no render throttle or UI backlog limit.
                string base64Image = obj["data"].ToString();
                Task.Run(() => DrawFrameToPictureBox(base64Image));
            }
            else if (type == "status")
            {
                StatusUpdate?.Invoke(obj["message"].ToString());
            }
            else if (type == "screens")
            {
                try
                {
                    // Raised only when "list" is a JSON array. Any other shape is silently
                    // ignored.
                    var arr = obj["list"] as JArray;
                    if (arr != null)
                    {
                        ScreensReceived?.Invoke(arr);
                        StatusUpdate?.Invoke($"Ekran listesi al�nd�. Adet: {arr.Count}");
                    }
                }
                catch (Exception ex)
                {
                    StatusUpdate?.Invoke("Ekran listesi i�leme hatas�: " + ex.Message);
                }
            }
            else if (type == "connection-approved")
            {
                // After a rejection, a late approval message is not announced.
                if (!WasRejected)
                {
                    StatusUpdate?.Invoke("Bağlantı kabul edildi!");
                }
            }
            else if (type == "control")
            {
                var action = obj["action"]?.ToString();
                // Stops on a thread pool task so this handler returns at once. WasRejected is set
                // first so StopReceivingAsync leaves out its "stopped" status.
                if (action == "CONNECTION_REJECTED")
                {
                    WasRejected = true;
                    StatusUpdate?.Invoke("Bağlantı kabul edilmedi");
                    Task.Run(async () => await StopReceivingAsync());
                }
                else if (action == "STOP_ALL" || action == "STOP_STREAM")
                {
                    StatusUpdate?.Invoke("Remote taraf�ndan durdurma iste�i al�nd�. Ba�lant� kapat�l�yor...");
                    ConnectionFailed?.Invoke("Karşı taraf bağlantıyı kapattı");
                    Task.Run(async () => await StopReceivingAsync());
                }
            }
            else if (type == "clipboard")
            {
                // Empty text is ignored, so clearing the remote clipboard does not clear the local
                // one.
                string text = obj["text"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(text))
                {
                    if (_clipboardManager == null)
                    {
                        _clipboardManager = new ClipboardManager();
                    }
                    
                    _clipboardManager.SetClipboardText(text);
                    StatusUpdate?.Invoke($"Klipboard g�ncellendi: {text.Length} karakter");
                }
            }
            else if (type == "clipboard-files-sync-start")
            {
                // Announces the start of an incoming file transfer. It suspends the frame timeout
                // until HandleIncomingClipboardPacket clears the flag in its finally block.
                if (_clipboardManager == null)
                    _clipboardManager = new ClipboardManager();

                _isClipboardTransferInProgress = true; // Transfer başlıyor - timeout engelle
                _lastFrameReceivedTicks = System.DateTime.UtcNow.Ticks; // Timeout sıfırla
                StatusUpdate?.Invoke("[Dosya Clipboard] Transfer başlıyor...");
                TransferStatusUI.Show("📥 Dosya Alınıyor", "ZIP açılıyor...");
            }
            else if (type == "clipboard-files-pending")
            {
                try
                {
                    // Announces files copied on the remote side. The names are stored and
                    // NotifyPasteRequested runs right away, so the transfer is requested without
                    // waiting for a local paste.
                    var arr = obj["items"] as JArray;
                    int count = obj["count"]?.Value<int>() ?? 0;
                    string sizeInfo = obj["sizeInfo"]?.ToString() ?? "";
                    // Null and empty entries are dropped. A missing "items" field gives an empty
                    // array, and then NotifyPasteRequested sends nothing.
                    string[] names = arr?.Select(i => i?.ToString()).Where(i => !string.IsNullOrEmpty(i)).ToArray() ?? new string[0];
                    
                    _pendingRemoteFilePaths = names;

                    NotifyPasteRequested();

                    StatusUpdate?.Invoke($"[Dosya Clipboard] Karşı tarafta {count} öğe kopyalandı ({sizeInfo}).");
                    TransferStatusUI.Show("📋 Pano Hazır", $"{count} öğe kopyalandı ({sizeInfo}). İndirmek için Yapıştır.", 0);
                }
                catch (Exception) { }
            }
            else if (type == "clipboard-transfer-progress")
            {
                try
                {
                    // Progress reported by the sending side. At 100 or more, the panel is marked
                    // complete and hidden after a delay.
                    int percent = obj["percent"]?.Value<int>() ?? 0;
                    string message = obj["message"]?.ToString() ?? "";
                    TransferStatusUI.Update(percent, message);
                    StatusUpdate?.Invoke($"[Transfer] %{percent} - {message}");
                    if (percent >= 100)
                    {
                        TransferStatusUI.Complete("Tamamlandı");
                        TransferStatusUI.Hide(2000);
                    }
                }
                catch { }
            }
            else if (type == "clipboard-paste-request")
            {
                // The remote side wants to paste the files this viewer announced, so the stored
                // local paths are packed and sent.
                StatusUpdate?.Invoke($"[Dosya Clipboard] Paste isteği alındı, transfer başlıyor...");
                StartActualFileTransfer();
            }
            else if (type == "error")
            {
                StatusUpdate?.Invoke($"Sunucu Hatas�: {obj["message"]}");
            }
        }
        catch (Exception ex)
        {
            // Math.Min keeps Substring in range for messages shorter than 100 characters.
            StatusUpdate?.Invoke("KR�T�K ��LEME HATASI (Viewer): " + ex.Message + ". Hata Verisi (�lk 100 Karakter): " + json.Substring(0, Math.Min(100, json.Length)));
        }
    }

    /// <summary>
    /// Decodes a base64 image and swaps it into the PictureBox on the UI thread, disposing the
    /// image it replaces.
    /// </summary>
    private void DrawFrameToPictureBox(string base64Image)
    {
        if (_isStopping) return;

        Image newImage = null;
        try
        {
            byte[] imageBytes = Convert.FromBase64String(base64Image);
            
            using (MemoryStream ms = new MemoryStream(imageBytes))
            {
                // Clone detaches the bitmap from the MemoryStream. A Bitmap built on a stream
                // needs that stream to stay open for its whole life, and this stream is closed by
                // using; the decoded bitmap itself is disposed once cloned.
                using (var decoded = new Bitmap(ms))
                    newImage = (Bitmap)decoded.Clone();
            }
        }
        catch (Exception ex)
        {
            // The error is reported only when called off the UI thread and the box has a handle.
            // Otherwise the failure stays silent.
            if (_displayBox.IsHandleCreated && _displayBox.InvokeRequired)
            {
                _displayBox.Invoke(new Action(() =>
                {
                    StatusUpdate?.Invoke($"KR�T�K G�R�NT� ��LEME HATASI (Viewer-Async): {ex.Message}. Base64 Boyut: {base64Image.Length}");
                }));
            }
            return;
        }

        // Shown only when the box has a handle and is not disposed. Otherwise the decoded bitmap
        // is disposed so its memory is released.
        if (newImage != null && _displayBox.IsHandleCreated && !_displayBox.IsDisposed)
        {
            if (_displayBox.InvokeRequired)
            {
                 _displayBox.BeginInvoke(new Action(() =>
                 {
                     // State can change between posting and running, so stopping and disposal are
                     // checked again on the UI thread.
                     if (_isStopping || _displayBox.IsDisposed)
                     {
                         newImage.Dispose();
                         return;
                     }

                     // The old image is captured before the swap and disposed after it, so the box
                     // never holds a disposed bitmap.
                     Image oldImage = _displayBox.Image;
                     ReceivedImageWidth = newImage.Width;
                     ReceivedImageHeight = newImage.Height;
                     if (AllowResizeToImage)
                     {
                         _displayBox.Size = newImage.Size;
                     }
                     _displayBox.Image = newImage;
                     _displayBox.Invalidate();

                     if (!_firstFrameReceived)
                     {
                         _firstFrameReceived = true;
                         FirstFrameReceived?.Invoke();
                     }

                     long nowTicks = DateTime.UtcNow.Ticks;
                     // Logged at most once per second so high frame rates do not flood
                     // StatusUpdate.
                     if (nowTicks - _lastFrameLogTicks > TimeSpan.FromSeconds(1).Ticks)
                     {
                         _lastFrameLogTicks = nowTicks;
                         StatusUpdate?.Invoke($"Kare ba�ar�yla �izildi. Boyut: {newImage.Width}x{newImage.Height}");
                     }

                     if (oldImage != null)
                     {
                         oldImage.Dispose();
                     }
                 }));
            }
            else
            {
                _displayBox.Image = newImage;
            }
        }
        else if (newImage != null)
        {
            // The box cannot show the image, so it is disposed here.
            newImage.Dispose();
        }
    }
    
    /// <summary>
    /// Called from the thread pool render task and from ProcessBufferedFrames. It buffers the frame
    /// while the box has no handle, and otherwise decodes it and swaps it into the box on the UI
    /// thread.
    /// </summary>
    private void DrawFrameFromBytes(byte[] imageBytes)
    {
        if (_isStopping) return;

        // PictureBox hazır mı? Hazır değilse frame'i buffer'a koy
        if (_displayBox == null || _displayBox.IsDisposed || !_displayBox.IsHandleCreated)
        {
            // With five frames already queued, a sixth removes the oldest before it is added. At
            // most five frames are ever held.
            lock (_frameBuffer)
            {
                if (_frameBuffer.Count >= MaxBufferedFrames)
                {
                    _frameBuffer.Dequeue(); // En eski frame'i çıkar
                }
                _frameBuffer.Enqueue(imageBytes);
            }
            return;
        }
        
        Image newImage = null;
        
        try
        {
            // The bitmap is cloned before the stream closes. A frame that cannot be decoded is
            // dropped silently.
            using (MemoryStream ms = new MemoryStream(imageBytes))
            using (var decoded = new Bitmap(ms))
            {
                newImage = (Bitmap)decoded.Clone();
            }
        }
        catch (Exception)
        {
            return;
        }
        
        if (newImage == null)
        {
            return;
        }

        // UI thread'in aşırı yüklenmesini önle - Frame yeterli hızda DEĞIL ama UI safety için
        if (Interlocked.Increment(ref _pendingUIUpdates) > MaxPendingUIUpdates)
        {
            // Increment returns the new count. With eight updates pending, a ninth frame raises it
            // to 9 > 8, is counted back to 8 and is disposed.
            Interlocked.Decrement(ref _pendingUIUpdates);
            newImage?.Dispose();
            return; // Frame drop - UI yanıtı için gerekli
        }

        try
        {
            // When called on the UI thread, such as from ProcessBufferedFrames, the swap runs
            // inline. Otherwise it is posted with BeginInvoke.
            if (_displayBox.InvokeRequired)
            {
                _displayBox.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Stopping and disposal are checked again on the UI thread, because they
                        // may have changed after the post.
                        if (_isStopping || _displayBox.IsDisposed)
                        {
                            newImage?.Dispose();
                            return;
                        }

                        // Captured before the swap so it can be disposed once the box points at
                        // the new image.
                        Image oldImage = _displayBox.Image;
                        ReceivedImageWidth = newImage.Width;
                        ReceivedImageHeight = newImage.Height;
                        if (AllowResizeToImage)
                        {
                            _displayBox.Size = newImage.Size;
                        }
                        _displayBox.Image = newImage;
                        _displayBox.Invalidate();

                        if (!_firstFrameReceived)
                        {
                            _firstFrameReceived = true;
                            FirstFrameReceived?.Invoke();
                        }

                        long nowTicks = DateTime.UtcNow.Ticks;
                        if (nowTicks - _lastFrameLogTicks > TimeSpan.FromSeconds(1).Ticks)
                        {
                            _lastFrameLogTicks = nowTicks;
                            StatusUpdate?.Invoke($"Kare ba�ar�yla �izildi (binary). Boyut: {newImage.Width}x{newImage.Height}");
                        }

                        // oldImage can be owned by received UI state and disposed here in UI thread.
                        // Releasing it on background thread caused UI render to use a disposed bitmap.
                        if (oldImage != null && !object.ReferenceEquals(oldImage, newImage))
                        {
                            try
                            {
                                oldImage.Dispose();
                            }
                            catch
                            {
                                // ignore
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Best-effort: Continue on error
                        newImage?.Dispose();
                    }
                    finally
                    {
                        // Each accepted frame decrements the counter exactly once, in this finally
                        // block, whether the swap succeeded or failed.
                        Interlocked.Decrement(ref _pendingUIUpdates);
                    }
                }));
            }
            else
            {
                try
                {
                    // The inline branch repeats the swap steps without the per-second log.
                    if (_isStopping || _displayBox.IsDisposed)
                    {
                        newImage?.Dispose();
                        return;
                    }

                    Image oldImage = _displayBox.Image;
                    ReceivedImageWidth = newImage.Width;
                    ReceivedImageHeight = newImage.Height;
                    if (AllowResizeToImage)
                    {
                        _displayBox.Size = newImage.Size;
                    }
                    _displayBox.Image = newImage;
                    _displayBox.Invalidate();

                    if (!_firstFrameReceived)
                    {
                        _firstFrameReceived = true;
                        FirstFrameReceived?.Invoke();
                    }

                    if (oldImage != null && !object.ReferenceEquals(oldImage, newImage))
                    {
                        try
                        {
                            oldImage.Dispose();
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
                finally
                {
                    // Balances the increment above for the inline branch.
                    Interlocked.Decrement(ref _pendingUIUpdates);
                }
            }
        }
        catch (Exception ex)
        {
            // BeginInvoke hatası - Form kapatılmış olabilir
            StatusUpdate?.Invoke($"[DEBUG] BeginInvoke hatası: {ex.Message}");
            // If BeginInvoke throws, the posted delegate never runs, so its decrement and disposal
            // are done here instead.
            Interlocked.Decrement(ref _pendingUIUpdates);
            newImage?.Dispose();
        }
    }

    // Clipboard değişikliğini sunucuya gönder
    private async void OnClipboardTextChanged(string text)
    {
        // Called by ClipboardManager when local clipboard text changes. The text is sent as
        // compact JSON only while connected, and any error is reported.
        try
        {
            if (_webrtc != null && _isConnected)
            {
                JObject obj = new JObject
                {
                    ["type"] = "clipboard",
                    ["text"] = text ?? "",
                    ["roomID"] = _roomID
                };

                await _webrtc.SendTextAsync(obj.ToString(Newtonsoft.Json.Formatting.None));
                StatusUpdate?.Invoke($"Klipboard metni Sharer'a gönderi ldi: {text.Length} karakter");
            }
        }
        catch (Exception ex)
        {
            StatusUpdate?.Invoke("Klipboard gönderme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Called when local clipboard files change. It sums their sizes, sends a
    /// clipboard-files-pending notice with names and size, and keeps the paths until the remote
    /// side asks to paste.
    /// </summary>
    private async void OnClipboardFilesChanged(string[] paths)
    {
        try
        {
            if (_webrtc == null || !_isConnected) return;
            
            // Files that cannot be measured are skipped one by one. An error while listing stops
            // the summing, leaving a partial total.
            long totalSize = 0;
            try
            {
                foreach (string path in paths ?? new string[0])
                {
                    if (File.Exists(path))
                        totalSize += new FileInfo(path).Length;
                    else if (Directory.Exists(path))
                    {
                        var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                        foreach (var f in files)
                        {
                            try { totalSize += new FileInfo(f).Length; } catch { }
                        }
                    }
                }
            }
            catch { }
            
            // Below 1 MiB the size is shown in KB: 1536 bytes becomes "1.5KB". 5,242,880 bytes
            // becomes "5MB", and 3 GiB becomes "3GB".
            string sizeInfo = totalSize < 1024*1024 
                ? $"{(totalSize/1024.0):0.#}KB" 
                : totalSize < 1024*1024*1024 
                    ? $"{(totalSize/1024.0/1024.0):0.#}MB" 
                    : $"{(totalSize/1024.0/1024.0/1024.0):0.##}GB";
            
            // Only file or folder names are sent, never full local paths.
            var names = (paths ?? new string[0]).Select(p => Path.GetFileName(p)).ToArray();
            
            JObject obj = new JObject
            {
                ["type"] = "clipboard-files-pending",
                ["roomID"] = _roomID,
                ["count"] = paths?.Length ?? 0,
                ["sizeInfo"] = sizeInfo,
                ["items"] = new JArray(names.Cast<object>().ToArray())
            };
            
            await _webrtc.SendTextAsync(obj.ToString(Newtonsoft.Json.Formatting.None));
            StatusUpdate?.Invoke($"[Dosya Clipboard] {paths?.Length ?? 0} öğe kopyalandı ({sizeInfo}). Karşı taraf Ctrl+V yapana kadar transfer bekleyecek.");
            
            // Stored only after the notice was sent successfully. StartActualFileTransfer reads it
            // when a paste request arrives.
            _pendingLocalFilePaths = paths;
        }
        catch (Exception ex)
        {
            StatusUpdate?.Invoke("Dosya klipboard hatası: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Set by OnClipboardFilesChanged and cleared only after a successful binary send, so a failed
    /// transfer can be retried by a later paste request.
    /// </summary>
    private string[] _pendingLocalFilePaths = null;

    /// <summary>
    /// Runs when the remote side sends clipboard-paste-request. It announces the transfer, packs
    /// the stored paths on the thread pool and sends the packet as a binary message.
    /// </summary>
    private async void StartActualFileTransfer()
    {
        string[] paths = _pendingLocalFilePaths;
        // Nothing was copied locally, so the request is only reported.
        if (paths == null || paths.Length == 0)
        {
            StatusUpdate?.Invoke("[Dosya Clipboard] Paste isteği alındı ama gönderilecek dosya yok.");
            return;
        }
        
        try
        {
            if (_webrtc == null || !_isConnected) return;
            
            StatusUpdate?.Invoke("[Dosya Clipboard] Paste isteği alındı, transfer başlıyor...");
            
            // Sync-start is sent before packing so the other side can suspend its frame timeout
            // and show progress while this side works.
            JObject payloadObj = new JObject
            {
                ["type"] = "clipboard-files-sync-start",
                ["roomID"] = _roomID,
                ["count"] = paths.Length
            };
            await _webrtc.SendTextAsync(payloadObj.ToString(Newtonsoft.Json.Formatting.None));

            byte[] packetResult = null;
            string errorResult = null;
            // Packing runs off the calling thread. Each progress step is both reported locally and
            // forwarded as a clipboard-transfer-progress message, whose send is not awaited.
            bool packed = await Task.Run(() =>
            {
                return ClipboardFileTransfer.TryCreatePacket(paths, out packetResult, out errorResult, 
                    (percent, message) =>
                    {
                        StatusUpdate?.Invoke($"[Dosya Clipboard] %{percent} - {message}");
                        JObject progressObj = new JObject
                        {
                            ["type"] = "clipboard-transfer-progress",
                            ["roomID"] = _roomID,
                            ["percent"] = percent,
                            ["message"] = message
                        };
                        _webrtc?.SendTextAsync(progressObj.ToString(Newtonsoft.Json.Formatting.None));
                    });
            });

            // On a packing failure, a reason is shown only when one was returned. The stored paths
            // are kept.
            if (!packed)
            {
                if (!string.IsNullOrWhiteSpace(errorResult))
                    StatusUpdate?.Invoke("Dosya klipboard gönderilemedi: " + errorResult);
                return;
            }

            StatusUpdate?.Invoke("[Dosya Clipboard] %100 - Gönderim başlıyor");

            // Task.Run awaits the task that SendBinaryAsync returns, so a failed send is
            // caught below and the pending paths stay.
            await Task.Run(() => _webrtc.SendBinaryAsync(packetResult));
            StatusUpdate?.Invoke($"Dosya/klasör klipboard gönderildi. Adet: {paths.Length}");
            
            // Cleared only after a successful send, so a failed send leaves the paths for a retry.
            _pendingLocalFilePaths = null;
        }
        catch (Exception ex)
        {
            StatusUpdate?.Invoke("Dosya transfer hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles a binary clipboard file packet: it extracts the packet to a temp location on the
    /// thread pool and then places the extracted paths on the local clipboard.
    /// </summary>
    private async void HandleIncomingClipboardPacket(byte[] data)
    {
        string[] extractedResult = null;
        string errorResult = null;
        
        try
        {
            bool success = await Task.Run(() =>
            {
                // Extraction progress is reported through StatusUpdate and forwarded to the viewer
                // form when one is set.
                return ClipboardFileTransfer.TryExtractPacketToTemp(data, out extractedResult, out errorResult,
                    (percent, message) =>
                    {
                        StatusUpdate?.Invoke($"[Dosya Clipboard Alım] %{percent} - {message}");
                        ViewerForm?.UpdateTransferProgress(percent, message);
                    });
            });

            if (!success)
            {
                StatusUpdate?.Invoke("Dosya klipboard alma hatası: " + errorResult);
                TransferStatusUI.Hide(2000);
                return;
            }

            // IMPORTANT:
            // WinForms Clipboard operations must run on an STA thread.
            // This handler comes from async/background flow, so direct
            // Clipboard setter usage can intermittently fail with OLE errors.
            if (_clipboardManager == null)
            {
                _clipboardManager = new ClipboardManager();
            }

            // The simple setter is tried first. If it returns false, SetClipboardFileDropList is
            // tried, and an exception from that counts as failure.
            bool okSimple = _clipboardManager.TrySetClipboardFileDropListSimple(extractedResult, 4, 200);
            bool okFallback = false;
            if (!okSimple)
            {
                try
                {
                    _clipboardManager.SetClipboardFileDropList(extractedResult);
                    okFallback = true;
                }
                catch (Exception)
                {
                    okFallback = false;
                }
            }

            // The result is shown either way. The panel is then hidden after a delay.
            if (okSimple || okFallback)
            {
                StatusUpdate?.Invoke($"Dosya/klasör klipboard alındı. Yapıştırmaya hazır: {extractedResult.Length} öğe");
                TransferStatusUI.Complete($"Hazır! {extractedResult.Length} öğe");
            }
            else
            {
                StatusUpdate?.Invoke("UYARI: Clipboard ayarlanamadı, yapıştır devre dışı olabilir!");
                TransferStatusUI.Complete("HATA: Clipboard ayarlanamadı!");
            }
            TransferStatusUI.Hide(3000);
        }
        catch (Exception ex)
        {
            StatusUpdate?.Invoke("Dosya klipboard işleme hatası: " + ex.Message);
            TransferStatusUI.Hide(2000);
        }
        finally
        {
            // Clears the transfer flag and restarts the timeout window from now. Otherwise, a
            // transfer lasting 90 s would trip the 60 s check on the next tick.
            _isClipboardTransferInProgress = false;
            _lastFrameReceivedTicks = System.DateTime.UtcNow.Ticks;
        }
    }

    // Frame timeout detection - bağlantı donarsa zaman aşımı
    private void StartFrameTimeoutTimer()
    {
        // Refreshes the timestamp so the first check measures from now. Any existing timer is
        // disposed so only one runs, with the first tick after 2000 ms and then every 2000 ms.
        try
        {
            _lastFrameReceivedTicks = System.DateTime.UtcNow.Ticks;
            
            if (_frameTimeoutTimer != null)
            {
                _frameTimeoutTimer.Dispose();
                _frameTimeoutTimer = null;
            }
            
            _frameTimeoutTimer = new System.Threading.Timer(CheckFrameTimeout, null, 2000, 2000);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Disposing the timer stops future ticks, but a tick already running can finish.
    /// CheckFrameTimeout returns early while _isStopping is set.
    /// </summary>
    private void StopFrameTimeoutTimer()
    {
        try
        {
            if (_frameTimeoutTimer != null)
            {
                _frameTimeoutTimer.Dispose();
                _frameTimeoutTimer = null;
            }
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Sends a clipboard-paste-request for files announced by the remote side. The send runs on the
    /// thread pool and the method returns at once. Pending names are cleared only after a
    /// successful send.
    /// </summary>
    public async void NotifyPasteRequested()
    {
        if (_pendingRemoteFilePaths == null || _pendingRemoteFilePaths.Length == 0)
            return;
        
        _ = Task.Run(async () =>
        {
            try
            {
                // Nothing is sent before the first frame has marked the session connected, and the
                // pending names are then kept.
                if (_webrtc == null || !_isConnected) return;
                
                StatusUpdate?.Invoke("[Dosya Clipboard] Yapıştırma isteği gönderiliyor...");
                ViewerForm?.ShowTransferPanel("📥 Dosya Alınıyor", "Karşı taraftan veri isteniyor...");
                
                JObject obj = new JObject
                {
                    ["type"] = "clipboard-paste-request",
                    ["roomID"] = _roomID
                };
                await _webrtc.SendTextAsync(obj.ToString(Newtonsoft.Json.Formatting.None));
                
                _pendingRemoteFilePaths = null;
            }
            catch (Exception)
            {
            }
        });
    }
    
    /// <summary>
    /// Runs on the timer thread every 2 s. Because of the strict "&gt;" and the 2 s period, a stall
    /// is detected between 60 and 62 s after the last binary message. For example, with the last
    /// frame at t = 0, a check at 62 s triggers.
    /// </summary>
    private void CheckFrameTimeout(object state)
    {
        try
        {
            // This skips the check before the first frame and during teardown, so a slow start
            // never counts as a frozen stream.
            if (_isStopping || !_isConnected) return;
            
            // Clipboard transfer sırasında HİÇ timeout YOK! - Büyük dosyalar alarak uzun sürüyor
            if (_isClipboardTransferInProgress)
            {
                // Clipboard transfer sırasında timeout'u sıfırla - yeniden frame bekliyorız demektir
                _lastFrameReceivedTicks = System.DateTime.UtcNow.Ticks;
                return;
            }
            
            long nowTicks = System.DateTime.UtcNow.Ticks;
            TimeSpan timeSinceLastFrame = System.TimeSpan.FromTicks(nowTicks - _lastFrameReceivedTicks);
            
            // Each tick compares against the latest _lastFrameReceivedTicks, which the binary
            // handler and clipboard transfers refresh.
            if (timeSinceLastFrame.TotalSeconds > FrameTimeoutSeconds)
            {
                StatusUpdate?.Invoke($"[UYARI] {FrameTimeoutSeconds} saniyedir frame alınamıyor! Bağlantı donmuş olabilir.");
                StatusUpdate?.Invoke("[ScreenReceiver] Görüntü akışı durdu, yeniden bağlanılıyor...");
                
                // Tears down, waits 1 s, then raises ConnectionFailed. This class starts no new
                // connection itself, so any reconnect is up to the event's subscribers.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await StopReceivingAsync();
                        await Task.Delay(1000);
                        ConnectionFailed?.Invoke("Görüntü akışı durdu");
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }
        catch (Exception)
        {
        }
    }
    
}
