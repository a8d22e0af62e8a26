/*
 * Loads emoji bitmaps by asset code from three places in turn: an in-memory map capped at 512
 * entries, a .png file cache under the data directory, and an HTTP download. GetAsync merges
 * concurrent requests for one code into a shared Work entry and counts its readers, so the load is
 * cancelled only when the last waiting caller leaves. LoadAsync runs on the thread pool and holds
 * a download slot for the whole disk-or-network attempt. Gate guards every access to the shared
 * maps and the eviction queue.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows.Media.Imaging;

namespace FenvaTra;

internal static class TwemojiCache {
    private const string Version = "17.0.3";
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Allows at most eight concurrent loads, with each slot held through the disk read, download
    /// and file write.
    /// </summary>
    private static readonly SemaphoreSlim Downloads = new(8, 8);
    private static readonly Dictionary<string, BitmapImage> Memory = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Work> Pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records insertion order for first-in-first-out eviction; cache hits do not refresh an
    /// entry's position.
    /// </summary>
    private static readonly Queue<string> MemoryOrder = new();
    private static readonly object Gate = new();

    /// <summary>
    /// Raised on a pool thread after a slot is acquired and before any disk or network work.
    /// </summary>
    internal static event Action<string>? LoadStarted;

    public static async Task<BitmapImage?> GetAsync(EmojiEntry emoji, CancellationToken token = default) {
        // A caller that is already cancelled leaves before creating or joining any work, so
        // Readers never counts it.
        token.ThrowIfCancellationRequested();
        Work? work;
        lock(Gate) {
            if(Memory.TryGetValue(emoji.AssetCode, out BitmapImage? resident)) return resident;
            // An entry whose token is already cancelled is replaced, because its task can only
            // finish with null.
            if(!Pending.TryGetValue(emoji.AssetCode, out work) || work.Cancellation.IsCancellationRequested) {
                work = new Work();
                Pending[emoji.AssetCode] = work;
                // The load receives the Work's own token rather than the caller's, so one caller
                // cancelling does not stop a load that others still await.
                work.Task = Task.Run(() => LoadAsync(emoji, work.Cancellation.Token));
            }
            ++work.Readers;
        }
        // WaitAsync lets this caller stop on its own token while the shared task keeps running.
        try { return await work.Task.WaitAsync(token).ConfigureAwait(false); }
        finally {
            lock(Gate) {
                // The last reader cancels an unfinished load and removes the entry only if a newer
                // Work has not replaced it. The token source is disposed only after the task
                // completes.
                if(--work.Readers == 0) {
                    if(!work.Task.IsCompleted) work.Cancellation.Cancel();
                    if(Pending.TryGetValue(emoji.AssetCode, out Work? current) && ReferenceEquals(current, work))
                        Pending.Remove(emoji.AssetCode);
                    if(work.Task.IsCompleted) work.Cancellation.Dispose();
                    else work.Task.ContinueWith(static (Task<BitmapImage?> _, object? source) => {
                        ((Work)source!).Cancellation.Dispose();
                    }, work, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
            }
        }
    }

    private sealed class Work {
        public Task<BitmapImage?> Task = null!;
        public int Readers;
        public readonly CancellationTokenSource Cancellation = new();
    }

    private static async Task<BitmapImage?> LoadAsync(EmojiEntry emoji, CancellationToken token) {
        string directory = Path.Combine(LauncherSettings.DataDirectory, "cache", "twemoji", Version);
        string path = Path.Combine(directory, emoji.AssetCode + ".png");
        // WaitAsync can throw before it acquires a slot, so this flag marks whether a Release is
        // owed.
        bool downloadSlotHeld = false;
        string? temp = null;
        // Every failure, including cancellation, yields null rather than a faulted task.
        try {
            await Downloads.WaitAsync(token).ConfigureAwait(false);
            downloadSlotHeld = true;
            token.ThrowIfCancellationRequested();
            LoadStarted?.Invoke(emoji.AssetCode);
            BitmapImage? image = null;
            if(File.Exists(path)) {
                try {
                    byte[] cached = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
                    image = Decode(cached);
                }
                catch(Exception exception) when(exception is IOException or NotSupportedException or InvalidDataException or ArgumentException) {
                    // A cached file that cannot be read or decoded is deleted, and the download
                    // below replaces it.
                    try { File.Delete(path); }
                    catch(IOException) { }
                    catch(UnauthorizedAccessException) { }
                }
            }
            if(image is null) {
                using HttpResponseMessage response = await Client.GetAsync(
                        $"https://cdn.jsdelivr.net/gh/jdecked/twemoji@{Version}/assets/72x72/{emoji.AssetCode}.png",
                        HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // The declared length is checked first. The loop checks again when the header is
                // absent or understates the size.
                if(response.Content.Headers.ContentLength is > 128 * 1024)
                    throw new InvalidDataException("Emoji asset too large.");
                await using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using MemoryStream buffer = new();
                byte[] chunk = new byte[8192];
                int read;
                while((read = await source.ReadAsync(chunk, token).ConfigureAwait(false)) > 0) {
                    // With 8192-byte chunks, sixteen full reads reach exactly 131072 bytes, and
                    // any further byte throws.
                    if(buffer.Length + read > 128 * 1024)
                        throw new InvalidDataException("Emoji asset too large.");
                    buffer.Write(chunk, 0, read);
                }
                byte[] downloaded = buffer.ToArray();
                // Decoding before the write keeps bytes that fail validation off the disk.
                image = Decode(downloaded);
                try {
                    Directory.CreateDirectory(directory);
                    // Writing to a uniquely named temp file and then moving it over the target
                    // keeps partial files out of view. Write failures still return the image.
                    temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    await File.WriteAllBytesAsync(temp, downloaded, token).ConfigureAwait(false);
                    File.Move(temp, path, true);
                }
                catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { }
            }
            lock(Gate) {
                // A replaced Work for the same code may have stored a bitmap first, in which case
                // that instance is reused.
                if(!Memory.ContainsKey(emoji.AssetCode)) {
                    while(Memory.Count >= 512 && MemoryOrder.TryDequeue(out string? old))
                        Memory.Remove(old);
                    Memory[emoji.AssetCode] = image;
                    MemoryOrder.Enqueue(emoji.AssetCode);
                }
                else image = Memory[emoji.AssetCode];
            }
            return image;
        }
        catch { return null; }
        finally {
            if(downloadSlotHeld) Downloads.Release();
            // After a successful move the temp name is gone and Delete has nothing to do.
            // Otherwise it removes a leftover partial file.
            if(temp is not null) {
                try { File.Delete(temp); }
                catch(IOException) { }
                catch(UnauthorizedAccessException) { }
            }
        }
    }

    internal static BitmapImage Decode(byte[] bytes) {
        // The size cap and the fixed eight-byte prefix reject other content before it reaches the
        // decoder.
        if(bytes.Length > 128 * 1024 || !bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new InvalidDataException("Invalid emoji asset.");
        using MemoryStream stream = new(bytes, false);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the stream can be disposed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.DecodePixelWidth = 40;
        image.EndInit();
        // Freezing makes the bitmap immutable, so threads other than the decoding pool thread can
        // use it.
        image.Freeze();
        return image;
    }
}
