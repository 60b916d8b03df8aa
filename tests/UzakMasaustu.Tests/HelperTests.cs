/*
 * Unit tests for IPHelper's address rules and for ClipboardFileTransfer packets, with no stub
 * process involved. The IPHelper tests check that local addresses are non-loopback IPv4, and pin
 * the comparison and selection rules with literal addresses. The clipboard tests build packets
 * from real files in a per-test temp folder and extract them again. They also cover a locked file,
 * repeated and blank inputs, the size limit, a wrong marker, and zip entries whose paths leave the
 * extraction folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using UzakMasaustu;
using Xunit;

public class IPHelperTests
{
    [Fact]
    public void LocalIps_AreIPv4AndNotLoopback()
    {
        string[] ips = IPHelper.GetAllLocalIps();

        Assert.NotEmpty(ips);
        Assert.All(ips, ip => Assert.False(IPAddress.IsLoopback(IPAddress.Parse(ip))));
        Assert.All(ips, ip => Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily));
        // The first address in the list is the one GetLocalIp returns.
        Assert.Equal(ips[0], IPHelper.GetLocalIp());
    }

    [Fact]
    public void NetworkRules()
    {
        // Surrounding spaces are ignored, so these two strings count as the same address; a null
        // side never matches.
        Assert.True(IPHelper.IsSameExternalNetwork(" 198.51.100.7", "198.51.100.7 "));
        Assert.False(IPHelper.IsSameExternalNetwork("198.51.100.7", "198.51.100.8"));
        Assert.False(IPHelper.IsSameExternalNetwork(null, "198.51.100.7"));

        // Addresses that share the first two octets (192.168) count as one network, a different
        // second octet does not, and IPv6 addresses are always refused.
        Assert.True(IPHelper.IsInSameLocalNetwork("192.168.1.10", "192.168.44.2"));
        Assert.False(IPHelper.IsInSameLocalNetwork("192.168.1.10", "192.169.1.10"));
        Assert.False(IPHelper.IsInSameLocalNetwork("fe80::1", "fe80::2"));

        var ours = new[] { "10.0.0.5", "192.168.1.20" };
        Assert.Equal("192.168.1.20", IPHelper.SelectBestLocalIp(ours, "192.168.7.7"));
        Assert.Equal("10.0.0.5", IPHelper.SelectBestLocalIp(ours, "172.16.0.1"));
        Assert.Equal("10.0.0.5", IPHelper.SelectBestLocalIp(ours, null));
        Assert.Null(IPHelper.SelectBestLocalIp(new string[0], "192.168.7.7"));
    }
}

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own temp folder, and Dispose
/// deletes it with everything in it.
/// </summary>
public class ClipboardFileTransferTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so the folder name is unique and has no
    /// separators.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cft_" + Guid.NewGuid().ToString("N"));

    public ClipboardFileTransferTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Puts the ASCII marker in front of raw zip bytes, giving the layout that IsClipboardPacket
    /// accepts.
    /// </summary>
    private static byte[] WithMagic(byte[] zip) => Encoding.ASCII.GetBytes("UMCLIP1").Concat(zip).ToArray();

    [Fact]
    public void FileAndFolder_RoundTrip_WithEmptySubfolder()
    {
        string file = Path.Combine(_dir, "not.txt");
        string folder = Path.Combine(_dir, "Klasör");
        Directory.CreateDirectory(Path.Combine(folder, "Boş"));
        Directory.CreateDirectory(Path.Combine(folder, "alt"));
        File.WriteAllText(file, "içerik");
        // 70000 random bytes from seed 1 are the same on every run and do not compress much.
        var data = new byte[70000];
        new Random(1).NextBytes(data);
        File.WriteAllBytes(Path.Combine(folder, "alt", "veri.bin"), data);
        string locked = Path.Combine(folder, "kilitli.txt");
        File.WriteAllText(locked, "açılamaz");
        int lastPercent = 0;

        // Başka bir yerde kilitli olan dosya atlanır
        byte[] packet;
        string error;
        // FileShare.None keeps the file exclusively open while the packet is built. The call must
        // still succeed and leave that file out.
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.True(ClipboardFileTransfer.TryCreatePacket(new[] { file, folder, file.ToUpperInvariant(), " " }, out packet, out error, (p, m) => lastPercent = p));
        Assert.Null(error);
        // The last progress value passed to the callback is 100.
        Assert.Equal(100, lastPercent);
        Assert.True(ClipboardFileTransfer.IsClipboardPacket(packet));

        Assert.True(ClipboardFileTransfer.TryExtractPacketToTemp(packet, out string[] paths, out error));
        // The extracted top-level names keep the order the paths were given in.
        Assert.Equal(new[] { "not.txt", "Klasör" }, paths.Select(Path.GetFileName));
        Assert.Equal("içerik", File.ReadAllText(paths[0]));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(paths[1], "alt", "veri.bin")));
        Assert.True(Directory.Exists(Path.Combine(paths[1], "Boş")));
        Assert.False(File.Exists(Path.Combine(paths[1], "kilitli.txt")));
    }

    [Fact]
    public void IsClipboardPacket_NeedsMagicAndPayload()
    {
        // The marker alone is rejected; at least one byte has to follow it.
        Assert.False(ClipboardFileTransfer.IsClipboardPacket(Encoding.ASCII.GetBytes("UMCLIP1")));
        Assert.True(ClipboardFileTransfer.IsClipboardPacket(Encoding.ASCII.GetBytes("UMCLIP1x")));
        Assert.False(ClipboardFileTransfer.IsClipboardPacket(Encoding.ASCII.GetBytes("UMCLIP2x")));
        Assert.False(ClipboardFileTransfer.IsClipboardPacket(null));
        Assert.False(ClipboardFileTransfer.TryExtractPacketToTemp(new byte[] { 1, 2, 3 }, out _, out string error));
        Assert.Equal("Geçersiz clipboard dosya paketi.", error);
    }

    [Fact]
    public void Sources_Over1GB_AreRefused()
    {
        string big = Path.Combine(_dir, "buyuk.bin");
        // Sets the length to 1073741825 bytes, one past 1 GiB, without writing any content.
        using (var fs = new FileStream(big, FileMode.Create)) fs.SetLength(1024L * 1024L * 1024L + 1);

        Assert.False(ClipboardFileTransfer.TryCreatePacket(new[] { big }, out byte[] packet, out string error));
        Assert.Null(packet);
        Assert.Contains("1GB", error);
    }

    [Fact]
    public void EmptyOrMissingInput_IsRefused()
    {
        // A null list and a list of paths that do not exist produce two different messages.
        Assert.False(ClipboardFileTransfer.TryCreatePacket(null, out _, out string error));
        Assert.Equal("Kopyalanacak dosya/klasör bulunamadı.", error);

        Assert.False(ClipboardFileTransfer.TryCreatePacket(new[] { Path.Combine(_dir, "yok.txt") }, out _, out error));
        Assert.Equal("Kopyalanacak geçerli dosya/klasör bulunamadı.", error);
    }

    [Fact]
    public void EntriesPointingOutside_AreSkipped()
    {
        // This is the file the "../" entry must not create; it is deleted first so a leftover from
        // an earlier run cannot fail the check.
        string escaped = Path.Combine(Path.GetTempPath(), "UzakMasaustuClipboard", "kacak.txt");
        File.Delete(escaped);
        var zip = new MemoryStream();
        // leaveOpen is true so the stream can still be read after the archive is disposed, which
        // writes the zip's central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var name in new[] { "../kacak.txt", "icerde.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        }

        Assert.True(ClipboardFileTransfer.TryExtractPacketToTemp(WithMagic(zip.ToArray()), out string[] paths, out _));

        // Only the entry that stays inside the extraction folder comes back; the escaping entry is
        // dropped without failing the whole extraction.
        Assert.Equal(new[] { "icerde.txt" }, paths.Select(Path.GetFileName));
        Assert.False(File.Exists(escaped));
    }
}
