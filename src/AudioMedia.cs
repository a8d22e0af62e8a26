/*
 * Downloads audio from HTTPS addresses into an on-disk cache and computes a 32-value loudness
 * outline for each file, keeping the results in memory. PrepareAsync checks the address and
 * returns a remembered result if its file still exists. Otherwise every caller for the same
 * absolute URI shares one PrepareCoreAsync task. PrepareCoreAsync reuses or downloads the file,
 * trims the folder to a size budget, builds peaks with Waveform and records the result. All
 * dictionary and queue state is read and changed only under Gate.
 */
namespace FenvaTra;

internal static class AudioMedia
{
    private const long MaximumBytes = 26_214_400; // 25 MiB
    private const long CacheBudget = 64 * 1024 * 1024;
    private static readonly HttpClient Client = CreateClient();
    private static readonly object Gate = new();
    /// <summary>
    /// In-flight preparations keyed by absolute URI, so that concurrent requests for one address
    /// share a single download.
    /// </summary>
    private static readonly Dictionary<string, Task<PreparedAudio>> Pending = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, PreparedAudio> Prepared = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of Prepared in insertion order; once Prepared holds 256 entries, the oldest keys are
    /// evicted first.
    /// </summary>
    private static readonly Queue<string> PreparedOrder = new();

    /// <summary>
    /// Looks up the string exactly as given, so it hits only when it equals the normalized absolute
    /// URI used as the key by PrepareAsync; a remembered entry whose file is gone yields null.
    /// </summary>
    public static IReadOnlyList<double>? CachedPeaks(string sourceUrl)
    {
        lock (Gate)
            return Prepared.TryGetValue(sourceUrl, out var value) && File.Exists(value.Path) ? value.Peaks : null;
    }

    /// <summary>
    /// Forgets only the in-memory results; downloaded files and pending tasks stay, so a later
    /// PrepareAsync reuses the file but recomputes peaks.
    /// </summary>
    public static void ClearMemoryCache()
    {
        lock (Gate)
        {
            Prepared.Clear();
            PreparedOrder.Clear();
        }
    }

    public static Task<PreparedAudio> PrepareAsync(string sourceUrl, CancellationToken token)
    {
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 ||
            !uri.IsDefaultPort)
        {
            throw new InvalidDataException("Invalid audio address.");
        }
        Task<PreparedAudio> task;
        lock (Gate)
        {
            if (Prepared.TryGetValue(uri.AbsoluteUri, out var value))
            {
                // An entry whose file was deleted, for example by Trim, is dropped so the audio is
                // prepared again.
                if (File.Exists(value.Path)) return Task.FromResult(value);
                Prepared.Remove(uri.AbsoluteUri);
            }
            if (!Pending.TryGetValue(uri.AbsoluteUri, out task!))
            {
                task = PrepareCoreAsync(uri);
                // A task that already finished has run its finally block, which removed the
                // pending key; storing that task would leave a stale entry.
                if (!task.IsCompleted) Pending[uri.AbsoluteUri] = task;
                // Observes the fault so that it is not left unobserved when every waiter has
                // stopped waiting through its token.
                _ = task.ContinueWith(completed => { _ = completed.Exception; },
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
        }
        // The caller's token ends only this caller's wait; the shared preparation keeps running
        // for other callers.
        return task.WaitAsync(token);
    }

    private static async Task<PreparedAudio> PrepareCoreAsync(Uri uri)
    {
        try
        {
            var folder = Path.Combine(LauncherSettings.DataDirectory, "cache", "audio");
            Directory.CreateDirectory(folder);
            var extension = SafeExtension(uri.AbsolutePath);
            // The file name is the lowercase hex SHA-256 of the absolute URI, so the same address
            // maps to the same cached file across runs.
            var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri))).ToLowerInvariant();
            var path = Path.Combine(folder, key + extension);
            var reuse = false;
            if (File.Exists(path))
            {
                var cached = new FileInfo(path);
                // A cached file is reused only if it is nonempty and within the limit. Its write
                // time is refreshed because Trim deletes the oldest write times first.
                if (cached.Length is > 0 and <= MaximumBytes)
                {
                    try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch { }
                    reuse = true;
                }
            }

            if (!reuse)
            {
                using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // The declared length allows early rejection; a response with no length is limited
                // by the check inside the read loop.
                if (response.Content.Headers.ContentLength is > MaximumBytes)
                    throw new InvalidDataException("Audio attachment is too large.");

                await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // A unique temporary name plus CreateNew keeps concurrent downloads from writing
                // the same file; only finished files are moved into place.
                var partial = $"{path}.{Guid.NewGuid():N}.tmp";
                try
                {
                    await using (var destination = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
                    {
                        var buffer = new byte[81_920];
                        int read;
                        // Client.Timeout ends with the headers; a body that stops arriving is cancelled here, as that timeout is.
                        using var stalled = new CancellationTokenSource(Client.Timeout);
                        while ((read = await source.ReadAsync(buffer, stalled.Token).ConfigureAwait(false)) > 0)
                        {
                            // Restarting the timer after each chunk limits every gap between
                            // reads, not the whole body.
                            stalled.CancelAfter(Client.Timeout);
                            // With 26,214,000 bytes written, a 500-byte read gives 26,214,500,
                            // which exceeds the limit and aborts before writing.
                            if (destination.Length + read > MaximumBytes) throw new InvalidDataException("Audio attachment is too large.");
                            await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                        }
                        if (destination.Length == 0) throw new InvalidDataException("Audio attachment is empty.");
                    }
                    // The destination is closed first by its using block. After a successful move
                    // the finally finds nothing to delete; after a failure it removes the partial
                    // file.
                    File.Move(partial, path, true);
                }
                finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
                Trim(folder);
            }

            // Waveform does blocking file reads, so it runs on the thread pool.
            var peaks = await Task.Run(() => Waveform(path)).ConfigureAwait(false);
            var prepared = new PreparedAudio(path, peaks);
            lock (Gate)
            {
                while (Prepared.Count >= 256 && PreparedOrder.TryDequeue(out var old)) Prepared.Remove(old);
                Prepared[uri.AbsoluteUri] = prepared;
                PreparedOrder.Enqueue(uri.AbsoluteUri);
            }
            return prepared;
        }
        finally { lock (Gate) Pending.Remove(uri.AbsoluteUri); }
    }

    /// <summary>
    /// Splits the file into 32 buckets and stores each bucket's root mean square, sampling about
    /// 512 samples per bucket for 16-bit PCM or about 768 bytes otherwise.
    /// </summary>
    private static IReadOnlyList<double> Waveform(string path)
    {
        var peaks = new double[32];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess);
        if (TryPcm16(stream, out var dataOffset, out var dataLength))
        {
            // Every 16-bit sample counts as a frame, so channels are interleaved together. For
            // example, 2,000,000 data bytes give 1,000,000 samples, 31,250 per bucket, and a step
            // of 61.
            long frames = dataLength / 2, buckets = peaks.Length;
            Span<byte> pair = stackalloc byte[2];
            for (var bucket = 0; bucket < buckets; bucket++)
            {
                double sum = 0; int count = 0;
                var start = frames * bucket / buckets;
                var end = frames * (bucket + 1) / buckets;
                var step = Math.Max(1, (end - start) / 512);
                for (var frame = start; frame < end; frame += step)
                {
                    stream.Position = dataOffset + frame * 2;
                    stream.ReadExactly(pair);
                    var sample = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(pair) / 32768d;
                    sum += sample * sample;
                    count++;
                }
                peaks[bucket] = count == 0 ? 0 : Math.Sqrt(sum / count);
            }
        }
        else
        {
            for (var bucket = 0; bucket < peaks.Length; bucket++)
            {
                double sum = 0; var count = 0;
                var start = stream.Length * bucket / peaks.Length;
                var end = stream.Length * (bucket + 1) / peaks.Length;
                var step = Math.Max(1, (end - start) / 768);
                for (var offset = start; offset < end; offset += step)
                {
                    stream.Position = offset;
                    var value = (stream.ReadByte() - 127.5) / 127.5;
                    sum += value * value; count++;
                }
                peaks[bucket] = count == 0 ? 0 : Math.Sqrt(sum / count);
            }
        }
        // Near-silent files use a divisor of 1 to avoid dividing by zero, so every bucket lands on
        // the 0.12 floor.
        var maximum = peaks.Max();
        if (maximum < 0.0001) maximum = 1;
        // Scales to the loudest bucket, and the 0.65 power lifts quiet values: 0.25 becomes about
        // 0.41, while 0.01 becomes 0.05 and is clamped to 0.12.
        for (var index = 0; index < peaks.Length; index++)
            peaks[index] = Math.Clamp(Math.Pow(peaks[index] / maximum, 0.65), 0.12, 1);
        return peaks;
    }

    /// <summary>
    /// Walks RIFF chunks from offset 12 and returns the data location only when a fmt chunk with
    /// format 1 and 16 bits precedes the data chunk.
    /// </summary>
    private static bool TryPcm16(FileStream file, out long dataOffset, out long dataLength)
    {
        dataOffset = dataLength = 0;
        if (file.Length < 44) return false;
        Span<byte> chunk = stackalloc byte[24];
        file.Position = 0; file.ReadExactly(chunk[..12]);
        if (!chunk[..4].SequenceEqual("RIFF"u8) || !chunk[8..12].SequenceEqual("WAVE"u8)) return false;
        var pcm16 = false;
        long position = 12;
        while (position + 8 <= file.Length)
        {
            file.Position = position; file.ReadExactly(chunk[..8]);
            var size = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(chunk[4..8]);
            // A negative size or a size that runs past the end stops parsing, which sends Waveform
            // to the raw-byte fallback.
            if (size < 0 || position + 8 + size > file.Length) return false;
            var id = System.Text.Encoding.ASCII.GetString(chunk[..4]);
            if (id == "fmt " && size >= 16)
            {
                file.ReadExactly(chunk[..16]);
                var format = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(chunk[..2]);
                var bits = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(chunk[14..16]);
                pcm16 = format == 1 && bits == 16;
            }
            else if (id == "data" && pcm16)
            {
                dataOffset = position + 8;
                // An odd trailing byte is dropped so sample reads always take whole pairs.
                dataLength = size - size % 2;
                return dataLength > 0;
            }
            // Chunks are padded to even length; a chunk of size 7 advances the position by 16.
            position += 8 + size + (size & 1);
        }
        return false;
    }

    private static string SafeExtension(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Other extensions become ".audio"; the hash in the file name keeps names distinct
        // regardless.
        return extension is ".wav" or ".aac" or ".mp3" or ".m4a" or ".wma" or ".ogg" or ".flac" or ".opus" or ".aiff" ? extension : ".audio";
    }

    private static void Trim(string directory)
    {
        try
        {
            // Temporary files are skipped so downloads in progress survive. The rest are deleted
            // oldest first until the total is at most 64 MiB, and any failure is ignored.
            var files = new DirectoryInfo(directory).EnumerateFiles().Where(file => !file.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).OrderBy(file => file.LastWriteTimeUtc).ToList();
            var total = files.Sum(file => file.Length);
            foreach (var file in files)
            {
                if (total <= CacheBudget) break;
                total -= file.Length; file.Delete();
            }
        }
        catch { }
    }

    private static HttpClient CreateClient()
    {
        // With ResponseHeadersRead this timeout covers only the time until headers arrive; the
        // download loop reuses it as its stall limit.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        return client;
    }
}
