/*
 * Keeps poster bitmaps and decoded media in memory caches bounded by estimated byte totals, and
 * moves cache files into place on disk. Posters go to either a profile-asset cache or a general
 * one, and each has its own FIFO order queue, byte counter and limit. RememberPoster and
 * RememberDecoded change shared static state, so they run under CacheLock. MediaCacheTransaction
 * replaces a file only while the commit marker still holds the caller's transaction id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace FenvaTra;

public sealed partial class AnimatedMedia
{
    /// <summary>Shows the poster PNG of a profile asset from disk while the full load goes on.</summary>
    private bool TryApplyDiskPoster()
    {
        try
        {
            // Only absolute profile-asset URLs have a disk poster; any other source returns false,
            // and the caller goes on with the normal load.
            if (!Uri.TryCreate(SourceUrl, UriKind.Absolute, out var uri) || !IsProfileAsset(uri)) return false;
            string path = PosterDiskPathFor(uri);
            if (!File.Exists(path)) return false;
            var poster = CreateFrozenPoster(path);
            // The poster is stored under CacheLock before TryApplyCached runs, and
            // TryApplyCached's result becomes this method's result.
            lock (CacheLock) RememberPoster(uri, poster);
            return TryApplyCached(out _);
        }
        catch (Exception exception)
        {
            // Only the exception's type name is logged. Every failure, including a file that
            // cannot be decoded, returns false.
            DiagnosticLog.Write("profile-media", "Disk poster could not be shown: " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>Keeps a poster in memory; the caller holds CacheLock.</summary>
    private static void RememberPoster(Uri uri, BitmapSource poster)
    {
        bool profile = IsProfileAsset(uri);
        var posters = profile ? ProfilePosters : Posters;
        var order = profile ? ProfilePosterOrder : PosterOrder;
        long limit = profile ? MaximumProfilePosterBytes : MaximumPosterBytes;
        string key = uri.AbsoluteUri;
        // When a key is added again, the old bitmap's size is subtracted and the order queue is
        // rebuilt without the key, so the key is queued once, at the newest end.
        if (posters.Remove(key, out var old))
        {
            Adjust(-Size(old));
            var retained = order.Where(entry => entry != key).ToArray();
            order.Clear();
            foreach (string entry in retained) order.Enqueue(entry);
        }
        posters[key] = poster;
        order.Enqueue(key);
        Adjust(Size(poster));
        // The oldest entries are evicted until the total fits the limit, but one entry always
        // stays: a single poster larger than the limit is kept on its own.
        while (order.Count > 1 && (profile ? _profilePosterBytes : _posterBytes) > limit)
            if (posters.Remove(order.Dequeue(), out var evicted)) Adjust(-Size(evicted));

        // Assumes 4 bytes per pixel and multiplies in long: a 512 × 256 poster counts as 524,288
        // bytes.
        static long Size(BitmapSource image) => (long)image.PixelWidth * image.PixelHeight * 4L;
        void Adjust(long bytes)
        {
            if (profile) _profilePosterBytes += bytes; else _posterBytes += bytes;
        }
    }

    /// <summary>Keeps a finished load in memory; the caller holds CacheLock.</summary>
    private static void RememberDecoded(string key, DecodedMedia media)
    {
        // If the key is already cached, the cache, the queue and the byte total stay unchanged,
        // and the new media is not stored.
        if (!Cache.TryAdd(key, media)) return;
        CacheOrder.Enqueue(key);
        _cachedBytes += media.EstimatedBytes;
        while (_cachedBytes > MaximumCacheBytes && CacheOrder.Count > 1)
        {
            string oldest = CacheOrder.Dequeue();
            if (Cache.Remove(oldest, out var evicted)) _cachedBytes -= evicted.EstimatedBytes;
        }
    }

    private static BitmapSource CreateFrozenPoster(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // With OnLoad the whole file is decoded at EndInit, so the file is not held open
        // afterwards. Freeze makes the bitmap readable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string AssetHash(Uri uri) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)))[..12];
}

/// <summary>Writes a cache file through a sibling temporary file, and moves it into place only while
/// the commit marker still holds this transaction's id (a Clear Cache in between removes the marker).</summary>
internal static class MediaCacheTransaction
{
    public static void ReplaceFileFromTemporary(byte[] bytes, string path, string commitPath, byte[] transactionId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Convert.ToHexString(transactionId) + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        try
        {
            // If the marker is missing or holds another id, IOException is thrown. The finally
            // block then deletes the temporary file, and path keeps its old content.
            if (!File.Exists(commitPath) || !File.ReadAllBytes(commitPath).AsSpan().SequenceEqual(transactionId))
                throw new IOException("The media cache transaction was superseded.");
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
