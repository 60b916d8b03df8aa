// STAND-IN (stubs/): sinyal sunucusu, ekranını paylaşan uzak bilgisayar ve "IP adresim ne"
// servisleri yerine geçen küçük bir program. Gerçek bir WebRTC ya da sinyal sunucusu değildir.
// 127.0.0.1:8080'de dinler:
//  - WebSocket: {"type":"join"} ile odaya katılım; komut satırında verilen odaları (--room/--password)
//    kendisi "uzak bilgisayar" olarak karşılar, diğer odalarda mesajları odadaki öbür tarafa aktarır.
//  - Düz HTTP GET: arayanın adresini metin olarak döner (http_proxy ile gelen IP servis istekleri).
// stdin komutları: text <metin> | files <yol>... | paste | pause | resume | stop
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Runs one loopback listener that answers plain HTTP GETs with the caller's address and upgrades
// WebSocket requests by hand. Each WebSocket connection becomes a Peer. Its text and binary
// messages are either relayed to the other peers in the same room or, for rooms given with --room,
// answered as the shared computer. Streaming peers get a drawn bitmap every 200 ms. Stdin commands
// push clipboard text, file offers, paste requests and stop requests to every viewer in a hosted
// room.
var hosted = new Dictionary<string, string>();
string outDir = Path.Combine(Path.GetTempPath(), "RemoteHostClipboard");
bool base64Frames = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--room") hosted[args[++i]] = "";
    else if (args[i] == "--password") hosted[hosted.Keys.Last()] = args[++i];
    else if (args[i] == "--base64") base64Frames = true;
    else if (args[i] == "--out") outDir = args[++i];
}

var peers = new List<Peer>();
var screens = new[] { (W: 960, H: 600, Name: "Ekran 1"), (W: 640, H: 480, Name: "Ekran 2") };
bool paused = false;
string[] offeredFiles = null;

void Log(string s) { lock (peers) Console.WriteLine(s); }
List<Peer> Others(Peer p) { lock (peers) return peers.Where(o => o != p && o.Room == p.Room).ToList(); }
List<Peer> Viewers() { lock (peers) return peers.Where(o => o.Room != null && hosted.ContainsKey(o.Room)).ToList(); }

var listener = new TcpListener(IPAddress.Loopback, 8080);
listener.Start();
Log("RemoteHost 127.0.0.1:8080 dinliyor. Odalar: " + string.Join(", ", hosted.Keys));
_ = Task.Run(ReadCommands);
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var _c = client;
    var stream = client.GetStream();
    var header = new StringBuilder();
    var one = new byte[1];
    while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) header.Append((char)one[0]);
    var lines = header.ToString().Split("\r\n");
    string key = lines.Where(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
        .Select(l => l.Substring(18).Trim()).FirstOrDefault();
    if (key == null)
    {
        // "IP adresim ne" servisi: arayanın adresi
        var body = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() + "\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        return;
    }
    var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
    await stream.WriteAsync(Encoding.ASCII.GetBytes(
        $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
    var peer = new Peer { Ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero }) };
    lock (peers) peers.Add(peer);
    try
    {
        var buffer = new byte[64 * 1024];
        while (peer.Ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await peer.Ws.ReceiveAsync(buffer, CancellationToken.None);
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
            if (r.MessageType == WebSocketMessageType.Close) break;
            if (r.MessageType == WebSocketMessageType.Text) await OnText(peer, Encoding.UTF8.GetString(ms.ToArray()));
            else await OnBinary(peer, ms.ToArray());
        }
    }
    catch (Exception ex) { Log("[bağlantı] hata: " + ex.Message); }
    lock (peers) peers.Remove(peer);
    peer.Streaming = false;
    Log($"[ayrıldı] oda={peer.Room} rol={peer.Role}");
    foreach (var o in Others(peer)) await o.Send(new JsonObject { ["type"] = "peer-left" });
}

async Task OnText(Peer p, string text)
{
    var msg = JsonNode.Parse(text).AsObject();
    string type = (string)msg["type"];
    if (type == "join")
    {
        p.Room = ((string)msg["roomID"])?.Replace(" ", "");
        p.Role = (string)msg["role"];
        Log($"[katıldı] oda={p.Room} rol={p.Role} izleyici oda={msg["viewerRoomId"]} kullanıcı={msg["viewerUsername"]}");
        await p.Send(new JsonObject { ["type"] = "joined", ["roomID"] = p.Room });
        return;
    }
    if (p.Room == null || !hosted.ContainsKey(p.Room))
    {
        foreach (var o in Others(p)) await o.SendRaw(text);
        return;
    }
    switch (type)
    {
        case "request-offer":
            bool ok = (string)msg["viewerPassword"] == hosted[p.Room];
            Log($"[istek] oda={p.Room} izleyici oda={msg["viewerRoomId"]} kullanıcı={msg["viewerUsername"]} şifre={(ok ? "doğru" : "yanlış")}");
            if (!ok)
            {
                await p.Send(new JsonObject { ["type"] = "control", ["action"] = "CONNECTION_REJECTED" });
                return;
            }
            await p.Send(new JsonObject { ["type"] = "connection-approved" });
            // This offer carries no session description, unlike a WebRTC offer, which always holds
            // an SDP. The answer below is only logged and starts no media connection.
            await p.Send(new JsonObject { ["type"] = "offer" });
            break;
        case "answer":
            Log($"[cevap] aday={msg["candidate"]}");
            break;
        case "control":
            await OnControl(p, msg, (string)msg["action"]);
            break;
        case "clipboard":
            Log($"[pano] metin: {msg["text"]}");
            break;
        case "clipboard-files-pending":
            Log($"[pano] dosyalar bildirildi: {msg["count"]} öğe ({msg["sizeInfo"]}): {string.Join(", ", msg["items"].AsArray())}");
            break;
        case "clipboard-paste-request":
            await SendOfferedFiles(p);
            break;
        default:
            Log($"[mesaj] {type}: {text}");
            break;
    }
}

async Task OnControl(Peer p, JsonObject msg, string action)
{
    Log($"[kontrol] {action} {msg.ToJsonString()}");
    switch (action)
    {
        case "START_STREAM":
            await p.Send(new JsonObject { ["type"] = "status", ["message"] = "Ekran paylaşımı başladı" });
            await SendMetadata(p);
            var list = new JsonArray();
            for (int i = 0; i < screens.Length; i++)
                list.Add(new JsonObject { ["index"] = i, ["name"] = screens[i].Name, ["width"] = screens[i].W, ["height"] = screens[i].H, ["primary"] = i == 0 });
            await p.Send(new JsonObject { ["type"] = "screens", ["list"] = list });
            if (!p.Streaming)
            {
                p.Streaming = true;
                _ = Task.Run(() => StreamFrames(p));
            }
            break;
        // Pointer events only move the crosshair drawn into later frames, and key events are
        // dropped, so no input ever reaches a real desktop.
        case "MOUSE_MOVE": case "MOUSE_DOWN": case "MOUSE_UP": case "MOUSE_WHEEL":
            p.MouseX = (int?)msg["x"] ?? p.MouseX;
            p.MouseY = (int?)msg["y"] ?? p.MouseY;
            break;
        case "KEY_DOWN": case "KEY_UP": case "VIEWER_DISCONNECT":
            break;
        case "SELECT_SCREEN":
            p.Screen = Math.Clamp((int?)msg["index"] ?? 0, 0, screens.Length - 1);
            await SendMetadata(p);
            break;
        default:
            await p.Send(new JsonObject { ["type"] = "error", ["message"] = "Bilinmeyen komut: " + action });
            break;
    }
}

Task SendMetadata(Peer p) => p.Send(new JsonObject
{
    ["type"] = "metadata", ["imageWidth"] = screens[p.Screen].W, ["imageHeight"] = screens[p.Screen].H, ["dpiScaling"] = 1.0
});

async Task StreamFrames(Peer p)
{
    for (int n = 0; p.Streaming; n++)
    {
        if (!paused)
        {
            var bmp = DrawFrame(screens[p.Screen].W, screens[p.Screen].H, p.Screen, n, p.MouseX, p.MouseY);
            try
            {
                if (base64Frames) await p.Send(new JsonObject { ["type"] = "frame", ["data"] = Convert.ToBase64String(bmp) });
                else await p.SendBytes(bmp);
            }
            catch { return; }
        }
        await Task.Delay(200);
    }
}

// Sıkıştırılmamış 32 bit BMP (Mono'nun GDI+'ı 24 bit görüntüleri ekrana çizemiyor): ekrana göre zemin rengi, kayan çubuk, fare konumunda artı işareti
byte[] DrawFrame(int w, int h, int screen, int n, int mx, int my)
{
    var b = new byte[54 + w * h * 4];
    void Put(int off, int v, int size) { for (int k = 0; k < size; k++) b[off + k] = (byte)(v >> (8 * k)); }
    b[0] = (byte)'B'; b[1] = (byte)'M';
    Put(2, b.Length, 4); Put(10, 54, 4); Put(14, 40, 4); Put(18, w, 4); Put(22, h, 4); Put(26, 1, 2); Put(28, 32, 2); Put(34, w * h * 4, 4);
    int barX = n * 16 % w;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            (byte r, byte g, byte bl) c = screen == 0 ? ((byte)30, (byte)60, (byte)140) : ((byte)30, (byte)120, (byte)60);
            if (x >= barX && x < barX + 24) c = (230, 230, 230);
            if ((Math.Abs(x - mx) <= 1 && Math.Abs(y - my) <= 15) || (Math.Abs(y - my) <= 1 && Math.Abs(x - mx) <= 15)) c = (255, 40, 40);
            int off = 54 + ((h - 1 - y) * w + x) * 4;
            b[off] = c.bl; b[off + 1] = c.g; b[off + 2] = c.r; b[off + 3] = 255;
        }
    return b;
}

async Task OnBinary(Peer p, byte[] data)
{
    if (p.Room == null || !hosted.ContainsKey(p.Room))
    {
        foreach (var o in Others(p)) await o.SendBytes(data);
        return;
    }
    if (data.Length <= 7 || Encoding.ASCII.GetString(data, 0, 7) != "UMCLIP1")
    {
        Log($"[ikili] {data.Length} bayt");
        return;
    }
    var dest = Path.Combine(outDir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
    Directory.CreateDirectory(dest);
    using var zip = new ZipArchive(new MemoryStream(data, 7, data.Length - 7), ZipArchiveMode.Read);
    foreach (var e in zip.Entries.Where(e => e.FullName != "__um_clipboard_manifest.json"))
    {
        var path = Path.GetFullPath(Path.Combine(dest, e.FullName));
        if (!path.StartsWith(Path.GetFullPath(dest) + Path.DirectorySeparatorChar)) continue;
        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        e.ExtractToFile(path, true);
        Log($"[dosya] {e.FullName} {e.Length} bayt");
    }
    Log($"[pano] paket açıldı: {dest}");
}

async Task SendOfferedFiles(Peer p)
{
    var paths = offeredFiles;
    if (paths == null) return;
    await p.Send(new JsonObject { ["type"] = "clipboard-files-sync-start", ["roomID"] = p.Room, ["count"] = paths.Length });
    await p.Send(new JsonObject { ["type"] = "clipboard-transfer-progress", ["percent"] = 50, ["message"] = "Paketleniyor" });
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        foreach (var path in paths)
        {
            if (File.Exists(path)) zip.CreateEntryFromFile(path, Path.GetFileName(path));
            else if (Directory.Exists(path))
            {
                var root = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('/'));
                foreach (var d in Directory.GetDirectories(path, "*", SearchOption.AllDirectories).Prepend(path))
                    zip.CreateEntry(Path.GetRelativePath(root, d).Replace('\\', '/') + "/");
                foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, Path.GetRelativePath(root, f).Replace('\\', '/'));
            }
        }
        var items = new JsonArray(paths.Select(x => (JsonNode)Path.GetFileName(x.TrimEnd('/'))).ToArray());
        using var w = new StreamWriter(zip.CreateEntry("__um_clipboard_manifest.json").Open());
        w.Write(new JsonObject { ["type"] = "clipboard-files", ["items"] = items }.ToJsonString());
    }
    await p.Send(new JsonObject { ["type"] = "clipboard-transfer-progress", ["percent"] = 100, ["message"] = "Paket hazır" });
    await p.SendBytes(Encoding.ASCII.GetBytes("UMCLIP1").Concat(ms.ToArray()).ToArray());
    Log($"[pano] {paths.Length} öğe gönderildi ({ms.Length} bayt)");
}

async Task ReadCommands()
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var parts = line.Trim().Split(' ', 2);
        var arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "text":
                foreach (var v in Viewers()) await v.Send(new JsonObject { ["type"] = "clipboard", ["text"] = arg });
                break;
            case "files":
                offeredFiles = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                long size = offeredFiles.Sum(f => File.Exists(f) ? new FileInfo(f).Length
                    : Directory.GetFiles(f, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length));
                var names = new JsonArray(offeredFiles.Select(x => (JsonNode)Path.GetFileName(x.TrimEnd('/'))).ToArray());
                foreach (var v in Viewers())
                    await v.Send(new JsonObject
                    {
                        ["type"] = "clipboard-files-pending", ["items"] = names.DeepClone(), ["count"] = offeredFiles.Length,
                        ["sizeInfo"] = $"{size / 1024.0:0.#}KB"
                    });
                break;
            case "paste":
                foreach (var v in Viewers()) await v.Send(new JsonObject { ["type"] = "clipboard-paste-request", ["roomID"] = v.Room });
                break;
            case "pause": paused = true; break;
            case "resume": paused = false; break;
            case "stop":
                foreach (var v in Viewers()) await v.Send(new JsonObject { ["type"] = "control", ["action"] = "STOP_ALL" });
                break;
            default: Log("Komutlar: text <metin> | files <yol>... | paste | pause | resume | stop"); continue;
        }
        Log($"[komut] {parts[0]} tamam");
    }
}

class Peer
{
    public WebSocket Ws;
    public string Room, Role;
    public volatile bool Streaming;
    public int Screen, MouseX = -100, MouseY = -100;
    readonly SemaphoreSlim _lock = new(1, 1);

    public Task Send(JsonObject o) => SendRaw(o.ToJsonString());
    public Task SendRaw(string s) => Write(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text);
    public Task SendBytes(byte[] b) => Write(b, WebSocketMessageType.Binary);

    async Task Write(byte[] data, WebSocketMessageType type)
    {
        await _lock.WaitAsync();
        try { await Ws.SendAsync(data, type, true, CancellationToken.None); }
        finally { _lock.Release(); }
    }
}
