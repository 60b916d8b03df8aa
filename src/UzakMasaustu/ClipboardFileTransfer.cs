/*
 * Turns a set of local files and folders into one byte packet and back again. TryCreatePacket zips
 * the inputs together with a JSON manifest of the top-level item names, then puts a fixed ASCII
 * marker in front of the zip. TryExtractPacketToTemp checks that marker, unpacks the zip into a
 * new folder under the temp directory and returns the top-level paths named in the manifest. Both
 * report progress as a percent and a message through an optional callback, throttled so small
 * chunks do not flood it, and both report failure through an out error string instead of throwing.
 * Helpers walk directory trees without stopping on unreadable folders, build relative zip entry
 * names and keep extracted paths inside the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UzakMasaustu
{
    /// <summary>
    /// Holds no state: every member is static and each call works only on its arguments and local
    /// variables.
    /// </summary>
    internal static class ClipboardFileTransfer
    {
        /// <summary>
        /// Marker at the start of every packet. Each char is written as one byte and compared
        /// directly against bytes, so it must stay plain ASCII.
        /// </summary>
        private const string PacketMagic = "UMCLIP1";
        /// <summary>
        /// Name of the manifest entry, written last into the zip. Extraction parses it instead of
        /// writing it to disk and leaves it out of the byte total.
        /// </summary>
        private const string ManifestEntryName = "__um_clipboard_manifest.json";

        /// <summary>
        /// Returns true only when the data is longer than the marker and begins with it, so a
        /// packet holding nothing but the marker is rejected.
        /// </summary>
        public static bool IsClipboardPacket(byte[] data)
        {
            if (data == null || data.Length <= PacketMagic.Length)
                return false;

            for (var i = 0; i < PacketMagic.Length; i++)
            {
                if (data[i] != PacketMagic[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false with error set when no usable item remains, when the source total exceeds
        /// 1 GB, or on any exception; in those cases packet stays null. Progress goes 5, then 15,
        /// then values between 20 and 85 while packing, then 85 while finishing and 100 when done.
        /// </summary>
        public static bool TryCreatePacket(string[] inputPaths, out byte[] packet, out string error, Action<int, string> progress = null)
        {
            packet = null;
            error = null;

            progress?.Invoke(5, "Dosya klipboard hazırlığı başladı");

            // Blank entries are dropped and duplicates removed, ignoring case. The comparison is
            // on the strings as given, before GetFullPath, so two different spellings of one path
            // both stay.
            var normalizedInputs = (inputPaths ?? Array.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (normalizedInputs.Length == 0)
            {
                error = "Kopyalanacak dosya/klasör bulunamadı.";
                return false;
            }

            string tempArchivePath = null;
            try
            {
                // The limit is checked against uncompressed source sizes before any zipping
                // starts, and unreadable files count as zero.
                var totalSourceBytes = CalculateTotalSourceBytes(normalizedInputs);
                const long maxArchiveSize = 1024L * 1024L * 1024L; // 1GB hard limit

                if (totalSourceBytes > maxArchiveSize)
                {
                    error = $"Dosya boyutu çok büyük ({FormatMb(totalSourceBytes)} MB). Lütfen 1GB'dan küçük dosyaları kopyalayın.";
                    return false;
                }

                progress?.Invoke(15, $"Kaynaklar taranıyor ({normalizedInputs.Length} öğe, toplam {FormatMb(totalSourceBytes)} MB)");

                long copiedBytes = 0;
                var lastPercent = -1;
                long lastReportedBytes = 0;
                var skippedFiles = 0;
                // Maps copied bytes onto 20 to 85 percent. With 40 MB of 100 MB copied, 0.4 * 65 =
                // 26, which gives 46. With no source bytes it reports 70.
                Action<string> reportCopyProgress = phase =>
                {
                    var computedPercent = totalSourceBytes > 0
                        ? 20 + (int)Math.Round((copiedBytes / (double)totalSourceBytes) * 65.0)
                        : 70;
                    if (computedPercent > 95)
                        computedPercent = 95;

                    // UI'yi gereksiz sık yenilememek için küçük bir eşik kullan.
                    var shouldReport = computedPercent != lastPercent
                        || copiedBytes == totalSourceBytes
                        || (copiedBytes - lastReportedBytes) >= (2L * 1024L * 1024L);
                    // A report goes out when the percent changes, when all bytes are copied, or
                    // once 2 MB have been copied since the last report. lastPercent and
                    // lastReportedBytes are shared by every call of this lambda.
                    if (!shouldReport)
                        return;

                    lastPercent = computedPercent;
                    lastReportedBytes = copiedBytes;
                    progress?.Invoke(
                        computedPercent,
                        phase + ": " + FormatMb(copiedBytes) + " / " + FormatMb(totalSourceBytes) + " MB");
                };

                // Sources over 50 MB are zipped into a temp file opened with DeleteOnClose, while
                // smaller ones use a MemoryStream. The path is assigned inside this expression so
                // the finally block can find it.
                using (Stream outputStream = totalSourceBytes > (50L * 1024L * 1024L)
                    ? (Stream)new FileStream(
                        tempArchivePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "uzakmasaustu_" + Guid.NewGuid().ToString("N") + ".tmp"),
                        FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose)
                    : new MemoryStream())
                {
                    // Top-level names that were actually added. This list is used both to make
                    // names unique and as the manifest item list.
                    var items = new JArray();

                    // leaveOpen keeps outputStream usable after the archive is disposed, which is
                    // when the zip central directory is written. For that reason the packet is
                    // copied out only after this block ends.
                    using (var archive = new ZipArchive(outputStream, ZipArchiveMode.Create, leaveOpen: true))
                    {
                        var itemIndex = 0;
                        var totalItems = normalizedInputs.Length;

                        foreach (var rawInput in normalizedInputs)
                        {
                            // An input that is neither an existing file nor a directory falls
                            // through both branches and is still counted as processed.
                            var fullInput = Path.GetFullPath(rawInput);

                            if (File.Exists(fullInput))
                            {
                                // The unique name is chosen before the file is added, but recorded
                                // only if the add succeeds, so a skipped file leaves its name
                                // free.
                                var fileName = GetUniqueItemName(items, Path.GetFileName(fullInput));
                                if (AddFileEntry(
                                    archive,
                                    fullInput,
                                    fileName,
                                    chunkBytes =>
                                    {
                                        copiedBytes += chunkBytes;
                                        reportCopyProgress("Paketleniyor");
                                    },
                                    () => skippedFiles++))
                                {
                                    items.Add(fileName);
                                }
                            }
                            else if (Directory.Exists(fullInput))
                            {
                                var rootDirectory = new DirectoryInfo(fullInput);
                                var rootName = GetUniqueItemName(items, rootDirectory.Name);
                                // A directory is added as a tree of entries under rootName and
                                // recorded as one top-level item.
                                if (AddDirectoryEntries(
                                    archive,
                                    rootDirectory.FullName,
                                    rootName,
                                    chunkBytes =>
                                    {
                                        copiedBytes += chunkBytes;
                                        reportCopyProgress("Paketleniyor");
                                    },
                                    () => skippedFiles++))
                                {
                                    items.Add(rootName);
                                }
                            }

                            itemIndex++;
                            // Item-count progress spans 20 to 70. After the first of 3 items, 1/3
                            // * 50 rounds to 17, which gives 37. These values are reported
                            // alongside the byte-based ones, which use a different scale.
                            var itemPercent = 20 + (int)Math.Round((itemIndex / (double)Math.Max(1, totalItems)) * 50.0);
                            if (itemPercent > 70)
                                itemPercent = 70;
                            progress?.Invoke(itemPercent, $"Paketleniyor: {itemIndex}/{totalItems}");
                        }

                        // Returning here disposes the archive and the stream through their using
                        // blocks, and the finally block removes any temp file.
                        if (items.Count == 0)
                        {
                            error = "Kopyalanacak geçerli dosya/klasör bulunamadı.";
                            return false;
                        }

                        // Only the items array is read back on extraction.
                        var manifest = new JObject
                        {
                            ["type"] = "clipboard-files",
                            ["items"] = items
                        };

                        // Written after all items so its name list is complete, which makes it the
                        // last entry in the zip.
                        var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Fastest);
                        using (var writer = new StreamWriter(manifestEntry.Open()))
                        {
                            writer.Write(manifest.ToString(Formatting.None));
                        }
                    }

                    progress?.Invoke(85, "Paket sonlandırılıyor");

                    var archiveLength = outputStream.Length;
                    // Packet layout is the marker bytes followed directly by the whole zip, with
                    // no length field.
                    packet = new byte[PacketMagic.Length + archiveLength];
                    for (var i = 0; i < PacketMagic.Length; i++)
                        packet[i] = (byte)PacketMagic[i];

                    // Writing left the stream at its end, so it must be rewound before it is
                    // copied into the packet.
                    outputStream.Position = 0;
                    var offset = PacketMagic.Length;
                    var buffer = new byte[81920];
                    int read;
                    while ((read = outputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Buffer.BlockCopy(buffer, 0, packet, offset, read);
                        offset += read;
                    }

                    var skipInfo = skippedFiles > 0 ? $", atlanan: {skippedFiles} dosya" : "";
                    progress?.Invoke(100, $"Paket hazır ({FormatMb(archiveLength)} MB sıkıştırılmış{skipInfo})");
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "Paketleme Hatası: " + ex.Message;
                return false;
            }
            finally
            {
                // DeleteOnClose removes the file when the stream closes. This step also covers a
                // path that was set without that cleanup happening, and any delete errors are
                // ignored.
                if (tempArchivePath != null && File.Exists(tempArchivePath))
                {
                    try { File.Delete(tempArchivePath); } catch { }
                }
            }
        }

        /// <summary>
        /// Unpacks into a new folder named from the local time and a GUID under
        /// UzakMasaustuClipboard in the temp path, so repeated calls never collide. The folder is
        /// not removed here. On failure, extractedTopPaths stays empty and error holds the
        /// exception message.
        /// </summary>
        public static bool TryExtractPacketToTemp(byte[] packet, out string[] extractedTopPaths, out string error, Action<int, string> progress = null)
        {
            extractedTopPaths = Array.Empty<string>();
            error = null;
            progress?.Invoke(5, "Gelen dosya klipboard paketi kontrol ediliyor");

            if (!IsClipboardPacket(packet))
            {
                error = "Geçersiz clipboard dosya paketi.";
                return false;
            }

            try
            {
                progress?.Invoke(15, "Paket açma hazırlığı");

                var tempRoot = Path.Combine(
                    Path.GetTempPath(),
                    "UzakMasaustuClipboard",
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(tempRoot);

                List<string> manifestItems = null;

                // Reads the zip straight from the packet array just after the marker, without
                // copying it.
                using (var archivePayloadStream = new MemoryStream(packet, PacketMagic.Length, packet.Length - PacketMagic.Length, writable: false))
                using (var archive = new ZipArchive(archivePayloadStream, ZipArchiveMode.Read, leaveOpen: false))
                {
                    // Sum of the uncompressed lengths of file entries, excluding the manifest and
                    // any entry ending in a slash. It is the denominator for byte progress.
                    var totalExtractBytes = archive.Entries
                        .Where(e => !string.Equals(e.FullName, ManifestEntryName, StringComparison.OrdinalIgnoreCase))
                        .Where(e => !e.FullName.EndsWith("/", StringComparison.Ordinal) && !e.FullName.EndsWith("\\", StringComparison.Ordinal))
                        .Sum(e => e.Length);
                    long extractedBytes = 0;
                    var lastPercent = -1;
                    long lastReportedBytes = 0;
                    // Maps extracted bytes onto 20 to 95 percent. For 20 MB of 80 MB, 0.25 * 75 =
                    // 18.75, which rounds to 19 and gives 39. The byte threshold here is 1 MB,
                    // half the packing one.
                    Action reportExtractProgress = () =>
                    {
                        var computedPercent = totalExtractBytes > 0
                            ? 20 + (int)Math.Round((extractedBytes / (double)totalExtractBytes) * 75.0)
                            : 95;
                        if (computedPercent > 95)
                            computedPercent = 95;

                        // UI'yi gereksiz sık yenilememek için küçük bir eşik kullan.
                        var shouldReport = computedPercent != lastPercent
                            || extractedBytes == totalExtractBytes
                            || (extractedBytes - lastReportedBytes) >= (1L * 1024L * 1024L);
                        if (!shouldReport)
                            return;

                        lastPercent = computedPercent;
                        lastReportedBytes = extractedBytes;
                        progress?.Invoke(
                            computedPercent,
                            "Paket açılıyor: " + FormatMb(extractedBytes) + " / " + FormatMb(totalExtractBytes) + " MB");
                    };

                    // Counts every entry, including the manifest and directory entries, but only
                    // file entries raise extractedEntryCount. So this percent can stay below its
                    // 90 maximum.
                    var totalEntryCount = Math.Max(1, archive.Entries.Count);
                    var extractedEntryCount = 0;
                    foreach (var entry in archive.Entries)
                    {
                        // The manifest is parsed in place and never written to disk. Invalid JSON
                        // throws, and the whole call then returns false.
                        if (string.Equals(entry.FullName, ManifestEntryName, StringComparison.OrdinalIgnoreCase))
                        {
                            using (var reader = new StreamReader(entry.Open()))
                            {
                                var json = reader.ReadToEnd();
                                var root = JObject.Parse(json);
                                if (root["items"] is JArray items)
                                {
                                    manifestItems = items
                                        .Select(i => i?.ToString())
                                        .Where(i => !string.IsNullOrWhiteSpace(i))
                                        .ToList();
                                }
                            }
                            continue;
                        }

                        // Entries whose names resolve outside tempRoot, such as ones containing
                        // '..', are skipped without any error.
                        var destinationPath = GetSafeExtractPath(tempRoot, entry.FullName);
                        if (destinationPath == null)
                            continue;

                        // Names ending in a slash are directory entries. Creating them keeps
                        // folders that contain no files.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }

                        // Parent folders are created here too, so a file entry works even when no
                        // directory entry comes before it.
                        var parent = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(parent))
                            Directory.CreateDirectory(parent);

                        using (var source = entry.Open())
                        using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            CopyStreamWithProgress(source, destination, chunkBytes =>
                            {
                                extractedBytes += chunkBytes;
                                reportExtractProgress();
                            });
                        }

                        extractedEntryCount++;
                        var entryPercent = 20 + (int)Math.Round((extractedEntryCount / (double)totalEntryCount) * 70.0);
                        if (entryPercent > 95)
                            entryPercent = 95;
                        progress?.Invoke(entryPercent, $"Paket açılıyor: {extractedEntryCount}/{totalEntryCount} dosya");
                    }
                }

                IEnumerable<string> candidateTopLevel;
                // With a manifest, only the listed names that exist after extraction are returned,
                // in manifest order. Without one, every top-level folder and then every top-level
                // file of tempRoot is returned.
                if (manifestItems != null && manifestItems.Count > 0)
                {
                    candidateTopLevel = manifestItems
                        .Select(name => GetSafeExtractPath(tempRoot, name))
                        .Where(path => path != null && (File.Exists(path) || Directory.Exists(path)));
                }
                else
                {
                    candidateTopLevel = Directory.GetDirectories(tempRoot)
                        .Concat(Directory.GetFiles(tempRoot));
                }

                // Distinct drops a path that appears twice, including when the manifest names the
                // same item in different case.
                extractedTopPaths = candidateTopLevel
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (extractedTopPaths.Length == 0)
                {
                    error = "Paketten çıkarılacak dosya/klasör bulunamadı.";
                    return false;
                }

                progress?.Invoke(100, $"Paket açıldı, {extractedTopPaths.Length} öğe yapıştırmaya hazır");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes an entry for the root folder, each subfolder and each file, named by its path
        /// relative to rootDirectory under rootName. The root entry is always written, so the
        /// method returns true even for an empty folder or one whose files were all skipped.
        /// </summary>
        private static bool AddDirectoryEntries(ZipArchive archive, string rootDirectory, string rootName, Action<long> onBytesCopied, Action onSkipped)
        {
            var normalizedRoot = NormalizeZipPath(rootName);
            var hasAnyEntry = false;
            // An entry whose name ends in '/' is a directory entry; opening and closing it writes
            // the entry with no data.
            using (archive.CreateEntry(normalizedRoot + "/", CompressionLevel.Fastest).Open())
            {
            }
            hasAnyEntry = true;

            foreach (var directory in EnumerateDirectoriesSafe(rootDirectory))
            {
                var relative = GetRelativePath(rootDirectory, directory);
                // For example, rootDirectory C:\data, subfolder C:\data\a b and rootName data give
                // 'data/a b/'.
                var entryName = NormalizeZipPath(Path.Combine(normalizedRoot, relative)) + "/";
                using (archive.CreateEntry(entryName, CompressionLevel.Fastest).Open())
                {
                }
            }

            foreach (var file in EnumerateFilesSafe(rootDirectory))
            {
                var relative = GetRelativePath(rootDirectory, file);
                var entryName = NormalizeZipPath(Path.Combine(normalizedRoot, relative));
                // Each file goes through the same skip handling as a top-level file, so failures
                // are counted rather than thrown.
                if (AddFileEntry(archive, file, entryName, onBytesCopied, onSkipped))
                    hasAnyEntry = true;
            }

            return hasAnyEntry;
        }

        /// <summary>
        /// Copies one file into a new entry. Any exception, such as a locked or vanished file,
        /// calls onSkipped and returns false instead of propagating.
        /// </summary>
        private static bool AddFileEntry(ZipArchive archive, string fullPath, string entryName, Action<long> onBytesCopied, Action onSkipped)
        {
            try
            {
                var normalized = NormalizeZipPath(entryName);

                // FileShare.ReadWrite allows reading files that other processes have open for
                // writing. The entry is created only once the source is open, so a file that
                // cannot be opened leaves no empty entry behind.
                using (var source = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var destination = archive.CreateEntry(normalized, CompressionLevel.Fastest).Open())
                {
                    CopyStreamWithProgress(source, destination, onBytesCopied);
                }
                return true;
            }
            catch
            {
                onSkipped?.Invoke();
                return false;
            }
        }

        /// <summary>
        /// Walks inputs the same way packing does: a file counts its own length, a directory counts
        /// every file found below it, and a missing path counts nothing.
        /// </summary>
        private static long CalculateTotalSourceBytes(IEnumerable<string> paths)
        {
            long total = 0;
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                var full = Path.GetFullPath(path);
                if (File.Exists(full))
                {
                    total += SafeGetFileLength(full);
                    continue;
                }
                if (Directory.Exists(full))
                {
                    foreach (var file in EnumerateFilesSafe(full))
                        total += SafeGetFileLength(file);
                }
            }
            return total;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that yields every subfolder below the root, but
        /// not the root itself. Each folder is yielded before its own children, so directory
        /// entries are written parent first. A folder whose listing throws is skipped along with
        /// everything under it.
        /// </summary>
        private static IEnumerable<string> EnumerateDirectoriesSafe(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
                yield break;

            var stack = new Stack<string>();
            stack.Push(rootDirectory);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                string[] children;
                try
                {
                    children = Directory.GetDirectories(current);
                }
                catch
                {
                    continue;
                }

                foreach (var child in children)
                {
                    yield return child;
                    stack.Push(child);
                }
            }
        }

        /// <summary>
        /// Same stack walk as EnumerateDirectoriesSafe, but yields the files of each folder. A
        /// folder whose files cannot be listed still has its subfolders visited, and the reverse
        /// also holds.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesSafe(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
                yield break;

            var stack = new Stack<string>();
            stack.Push(rootDirectory);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                string[] files;
                try
                {
                    files = Directory.GetFiles(current);
                }
                catch
                {
                    files = Array.Empty<string>();
                }

                foreach (var file in files)
                    yield return file;

                string[] children;
                try
                {
                    children = Directory.GetDirectories(current);
                }
                catch
                {
                    children = Array.Empty<string>();
                }

                foreach (var child in children)
                    stack.Push(child);
            }
        }

        /// <summary>
        /// Returns 0 when the length cannot be read, so size totals leave such files out instead of
        /// failing.
        /// </summary>
        private static long SafeGetFileLength(string filePath)
        {
            try
            {
                return new FileInfo(filePath).Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reports each chunk size after it is written, and callers add these into their own
        /// running totals.
        /// </summary>
        private static void CopyStreamWithProgress(Stream input, Stream output, Action<long> onBytesCopied)
        {
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                onBytesCopied?.Invoke(read);
            }
        }

        /// <summary>
        /// Megabytes with one decimal place; for example, 1572864 bytes gives 1.5. The current
        /// culture's decimal separator is used.
        /// </summary>
        private static string FormatMb(long bytes)
        {
            return (bytes / 1024.0 / 1024.0).ToString("0.0");
        }

        /// <summary>
        /// Items with the same name from different folders would share their zip entries and
        /// overwrite one another on extraction, so a repeated name becomes "name (2).ext".
        /// </summary>
        private static string GetUniqueItemName(JArray items, string name)
        {
            var unique = name;
            // Names are compared against top-level names only, ignoring case. If 'a.txt' and 'a
            // (2).txt' are both taken, the loop tries 'a (2).txt' and then settles on 'a (3).txt'.
            // Each candidate is built from the original name, so the numbers never stack.
            for (var i = 2; items.Any(x => string.Equals((string)x, unique, StringComparison.OrdinalIgnoreCase)); i++)
                unique = Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name);
            return unique;
        }

        private static string NormalizeZipPath(string path)
        {
            // Zip entry names use forward slashes, and null becomes an empty string.
            return (path ?? string.Empty).Replace('\\', '/');
        }

        private static string GetRelativePath(string basePath, string fullPath)
        {
            // The trailing separator matters: without it, Uri treats the last base folder as a
            // file and keeps it in the relative result. The escaping that MakeRelativeUri adds,
            // such as %20 for spaces, is undone before slashes become the platform separator.
            var baseUri = new Uri(AppendDirectorySeparator(basePath));
            var pathUri = new Uri(fullPath);
            return Uri.UnescapeDataString(baseUri
                .MakeRelativeUri(pathUri)
                .ToString()
                .Replace('/', Path.DirectorySeparatorChar));
        }

        private static string AppendDirectorySeparator(string path)
        {
            // An empty path becomes just a separator.
            if (string.IsNullOrEmpty(path))
                return Path.DirectorySeparatorChar.ToString();

            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()) && !path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                return path + Path.DirectorySeparatorChar;
            return path;
        }

        private static string GetSafeExtractPath(string rootDirectory, string entryName)
        {
            // GetFullPath resolves '..' segments, so the check below sees the real target.
            var combined = Path.GetFullPath(Path.Combine(rootDirectory, entryName.Replace('/', Path.DirectorySeparatorChar)));
            // Comparing against the root with a trailing separator stops a sibling such as root2
            // from passing as inside root. It also rejects a name that resolves to the root
            // itself.
            var normalizedRoot = Path.GetFullPath(AppendDirectorySeparator(rootDirectory));

            if (!combined.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                return null;

            return combined;
        }
    }
}
