/*
 * Shows a still or animated image, loaded from a URL or a local file, inside a WPF Image, and
 * keeps several layers of cache under it. Setting SourceUrl or DecodePixelWidth calls
 * ResetAndLoad, which first tries decoded media or posters held in memory and then calls
 * BeginLoad. BeginLoad awaits CachedLoadAsync, which shares work per URL and width, applies a
 * failure backoff, and runs DownloadAndDecodeAsync: local file, then disk cache, then a shared
 * HTTP download, a decode shared by content hash, and disk persistence. All static maps are
 * guarded by CacheLock, and per-URL epochs bumped by Invalidate stop older work from writing
 * caches or disk. Frame animation and the loading ring run on two shared dispatcher timers that
 * hold weak references, and a per-view ticket retires old registrations.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FenvaTra;

public sealed partial class AnimatedMedia : Image
{
    /// <summary>
    /// Cap on one HTTP body. DownloadBytesAsync checks it against Content-Length before reading and
    /// against the running total while reading. Either breach throws InvalidDataException, which
    /// the failure backoff treats like a missing asset and retries only after 300 s.
    /// </summary>
    private const int MaximumDownloadBytes = 25 * 1024 * 1024;
    /// <summary>
    /// Upper bound on canvas width × height × frame count for a GIF, enforced in
    /// ValidateGifDimensions. For example, a 4096×4096 canvas (16,777,216 pixels) allows 15 frames
    /// (about 251.7 M) but not 16 (about 268.4 M).
    /// </summary>
    private const long MaximumAnimationPixels = 256_000_000;
    /// <summary>
    /// Counts decodes that actually run in DecodeSharedAsync, not cache hits. It is updated with
    /// Interlocked because decodes run on pool threads.
    /// </summary>
    internal static int ContentDecodeCount;
    /// <summary>
    /// One client shared by all views. Its 20 s Timeout also seeds the body-stall timer in
    /// DownloadBytesAsync.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Guards every static dictionary, queue and byte counter below, and also the epoch check made
    /// around disk commits. Per-instance UI fields are not protected by it.
    /// </summary>
    private static readonly object CacheLock = new();
    /// <summary>
    /// Decoded media keyed by CacheKey (absolute URI + "#w=" + clamped width) and filled from the
    /// load continuation. TryApplyCached also scans it by URI prefix to find any width of the same
    /// URL.
    /// </summary>
    private static readonly Dictionary<string, DecodedMedia> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak references keyed by the SHA-256 of the bytes plus the width. Identical content from
    /// different URLs therefore shares one decode for as long as something else keeps that decode
    /// alive.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<DecodedMedia>> ContentCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Decodes in flight per content key. A second caller with identical bytes and width receives
    /// the same task instead of decoding again.
    /// </summary>
    private static readonly Dictionary<string, Task<DecodedMedia>> ContentLoads = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept alongside Cache. Invalidate rebuilds it without the invalidated URL's keys and keeps
    /// the remaining keys in their order.
    /// </summary>
    private static readonly Queue<string> CacheOrder = new();
    private const long MaximumPosterBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Poster bitmaps keyed by absolute URI. TryApplyCached shows one when no decoded media of any
    /// width exists for the URL; the queue beside it is pruned by Invalidate in the same way as
    /// CacheOrder.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Posters = new(StringComparer.Ordinal);
    private static readonly Queue<string> PosterOrder = new();
    /// <summary>
    /// Posters for profile assets, kept apart from the general posters with their own order queue
    /// and byte total.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> ProfilePosters = new(StringComparer.Ordinal);
    private static readonly Queue<string> ProfilePosterOrder = new();
    private const long MaximumProfilePosterBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Running estimates of poster memory at 4 bytes per pixel. Invalidate subtracts a removed
    /// poster's width × height × 4, and ClearMemoryCache resets both totals to zero.
    /// </summary>
    private static long _posterBytes;
    private static long _profilePosterBytes;
    private const long MaximumCacheBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Estimated bytes held by Cache values. Invalidate recomputes it over distinct values, because
    /// one DecodedMedia can sit under several keys.
    /// </summary>
    private static long _cachedBytes;
    /// <summary>
    /// A failed load remembered per absolute URI until RetryAtUtc. Inside that window
    /// CachedLoadAsync returns the stored exception without touching the network.
    /// </summary>
    private sealed record FailedLoad(Exception Error, DateTime RetryAtUtc);
    /// <summary>
    /// Loads in flight keyed like Cache, so many views asking for the same URL and width await one
    /// task.
    /// </summary>
    private static readonly Dictionary<string, Task<DecodedMedia>> PendingLoads = new(StringComparer.Ordinal);
    /// <summary>
    /// Downloads in flight keyed by URI plus epoch. A download started before Invalidate is
    /// therefore never joined by a load that starts after it.
    /// </summary>
    private static readonly Dictionary<string, Task<byte[]>> PendingDownloads = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, FailedLoad> FailedLoads = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-URI generation counter bumped by Invalidate. Work captures the value when it starts and
    /// only writes caches or disk if the value still matches.
    /// </summary>
    private static readonly Dictionary<string, int> CacheEpochs = new(StringComparer.Ordinal);
    /// <summary>
    /// The media currently shown. Advance asks it which frame the clock time maps to, and a
    /// poster-only display leaves it null so no animation runs.
    /// </summary>
    private DecodedMedia? _decoded;
    /// <summary>
    /// Token source of the BeginLoad call that currently owns the view. Every later step of that
    /// call compares against it to learn whether it has been superseded.
    /// </summary>
    private CancellationTokenSource? _download;
    private int _frame;
    private bool _clockRegistered;
    /// <summary>
    /// Bumped by every Pause and by each ResumeIfVisible registration. A clock entry whose ticket
    /// no longer matches is dropped on the next tick.
    /// </summary>
    private int _clockTicket;
    /// <summary>
    /// Consecutive exceptions thrown by Advance under the current ticket. When it reaches 3, the
    /// animation clock drops the view.
    /// </summary>
    private int _animationFailures;
    private bool _isLoading;
    private bool _failed;
    private bool _loadingRegistered;
    private double _loadingAngle;
    /// <summary>
    /// URL whose image is in Source. ResetAndLoad keeps the old Source while this still equals
    /// SourceUrl, so changing only the width does not blank the view.
    /// </summary>
    private string? _displayedUrl;
    private static readonly Pen LoadingTrackPen = FrozenPen(Color.FromArgb(0x5f, 0x86, 0x84, 0x81));
    private static readonly Pen LoadingAccentPen = FrozenPen(Color.FromRgb(0x5a, 0xaf, 0x6a));

    /// <summary>
    /// Global switch read by ResumeIfVisible. When it is false, multi-frame media show only their
    /// first frame.
    /// </summary>
    public static bool DefaultAutoplay { get; set; } = true;

    /// <summary>
    /// Timing lines go to the diagnostic log only when the named environment variable is exactly
    /// "1".
    /// </summary>
    private static readonly bool TraceTiming =
        Environment.GetEnvironmentVariable("CALTATRA_MEDIA_TIMING") == "1";
    /// <summary>
    /// The process start time is read once, on first use; log lines report milliseconds elapsed
    /// since it.
    /// </summary>
    private static readonly Lazy<DateTime> ProcessStartedUtc = new(() =>
    {
        using var process = Process.GetCurrentProcess();
        return process.StartTime.ToUniversalTime();
    });

    /// <summary>
    /// Receives the 12-character asset hash, the stage name and the elapsed milliseconds. Having
    /// any subscriber turns on hashing even without the environment switch.
    /// </summary>
    internal static event Action<string, string, long>? Timing;

    /// <summary>
    /// Returns at once when there is neither the log switch nor a subscriber, so the SHA-256 is
    /// only computed when something uses it. The URL is reduced to the first 12 hex characters of
    /// its hash, so logs can tell assets apart without containing addresses.
    /// </summary>
    private static void Trace(Uri uri, string stage, Stopwatch watch)
    {
        if (!TraceTiming && Timing is null) return;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)))[..12];
        Timing?.Invoke(hash, stage, watch.ElapsedMilliseconds);
        if (TraceTiming) DiagnosticLog.Write("media-timing", $"asset={hash} stage={stage} elapsed-ms={watch.ElapsedMilliseconds} process-ms={(DateTime.UtcNow - ProcessStartedUtc.Value).TotalMilliseconds:F0}");
    }

    /// <summary>
    /// Logs a stage that belongs to no single asset, with milliseconds since process start, and
    /// only when the environment switch is on.
    /// </summary>
    internal static void TraceLifecycle(string stage)
    {
        if (TraceTiming) DiagnosticLog.Write("media-timing", $"stage={stage} process-ms={(DateTime.UtcNow - ProcessStartedUtc.Value).TotalMilliseconds:F0}");
    }

    public string? SourceUrl
    {
        get => (string?)GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    public int DecodePixelWidth
    {
        get => (int)GetValue(DecodePixelWidthProperty);
        set => SetValue(DecodePixelWidthProperty, value);
    }

    /// <summary>
    /// Any change of value, including to null, resets the view and starts a new load.
    /// </summary>
    public static readonly DependencyProperty SourceUrlProperty =
        DependencyProperty.Register(nameof(SourceUrl), typeof(string), typeof(AnimatedMedia),
            new PropertyMetadata(null, static (owner, _) => ((AnimatedMedia)owner).ResetAndLoad()));

    /// <summary>
    /// Defaults to 512. A change also resets and reloads, and loads clamp the value to 32–2048.
    /// </summary>
    public static readonly DependencyProperty DecodePixelWidthProperty =
        DependencyProperty.Register(nameof(DecodePixelWidth), typeof(int), typeof(AnimatedMedia),
            new PropertyMetadata(512, static (owner, _) => ((AnimatedMedia)owner).ResetAndLoad()));

    /// <summary>
    /// Raised with true when a cached image, a poster or a fresh decode is shown, and with false
    /// when a load ends with nothing shown. One URL change can raise true twice: once for a poster
    /// and again for the exact decode.
    /// </summary>
    public event Action<bool>? LoadCompleted;

    private IReadOnlyList<BitmapSource> _frames = Array.Empty<BitmapSource>();
    private IReadOnlyList<TimeSpan> _delays = Array.Empty<TimeSpan>();

    /// <summary>
    /// Starts collapsed. ResetAndLoad makes the view visible once a non-blank URL is set.
    /// </summary>
    public AnimatedMedia()
    {
        Stretch = Stretch.Uniform;
        MinWidth = 32;
        MinHeight = 32;
        Visibility = Visibility.Collapsed;
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // On Loaded, start a load if nothing is decoded or downloading, show the ring again if a
        // download is still running, and otherwise resume animation.
        Loaded += (_, _) =>
        {
            if (_decoded is null && _download is null && !string.IsNullOrWhiteSpace(SourceUrl)) BeginLoad();
            else if (_download is not null && _isLoading) StartLoadingSpinner();
            else ResumeIfVisible();
        };
        // Unloading and hiding only pause the animation; Pause(false) leaves any download running
        // so the view can finish loading later.
        Unloaded += (_, _) => Pause(false);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) ResumeIfVisible(); else Pause(false);
        };
        // Acts only in the failed state. It first removes the URL's backoff entry, because
        // otherwise CachedLoadAsync would return the remembered exception again without retrying.
        MouseLeftButtonUp += (_, e) =>
        {
            if (!_failed) return;
            _failed = false;
            lock (CacheLock) if (SourceUrl is not null) FailedLoads.Remove(SourceUrl);
            BeginLoad();
            e.Handled = true;
        };
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        return client;
    }

    /// <summary>
    /// Cancels the current download and animation first, so a late completion for the previous URL
    /// cannot write into this view. Then it tries the memory caches and the disk poster. An
    /// exact-width hit ends here, while a poster or a different-width hit still falls through so
    /// the right-size decode can replace it. The load starts only when the view is loaded and
    /// visible; otherwise the Loaded handler starts it.
    /// </summary>
    private void ResetAndLoad()
    {
        Pause(true);
        StopLoadingSpinner();
        _failed = false;
        MinWidth = 32;
        MinHeight = 32;
        Cursor = null;
        // Source is kept when the URL is unchanged, so a width-only change swaps the image without
        // an empty frame in between.
        if (!string.Equals(_displayedUrl, SourceUrl, StringComparison.Ordinal)) Source = null;
        _frames = Array.Empty<BitmapSource>();
        _delays = Array.Empty<TimeSpan>();
        _decoded = null;
        _frame = 0;
        Visibility = string.IsNullOrWhiteSpace(SourceUrl) ? Visibility.Collapsed : Visibility.Visible;
        // The disk poster is tried only when memory had nothing; exact stays false for posters and
        // for decodes of another width.
        if (TryApplyCached(out bool exact) || TryApplyDiskPoster())
        {
            LoadCompleted?.Invoke(true);
            ResumeIfVisible();
            // Background restorations still resolve their authoritative animation;
            // the completion callback ignores a poster if the URL has changed.
            if (exact) return;
        }
        if (IsLoaded && Visibility == Visibility.Visible) BeginLoad();
    }

    /// <summary>
    /// Produces a single still frame. WebP images and images that are not multi-frame GIFs go
    /// through the normal decode path. For an animated GIF only the first frame is decoded, drawn
    /// at its offset onto a transparent canvas of the logical screen size, and then scaled down to
    /// the requested width.
    /// </summary>
    private static BitmapSource DecodePoster(byte[] bytes, int width)
    {
        if (PortableWebP.IsWebP(bytes)) return PortableWebP.Decode(bytes, width);

        using var stream = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        ValidateImageDimensions(decoder);
        if (decoder is not GifBitmapDecoder || decoder.Frames.Count == 1)
            return Decode(bytes, width, CancellationToken.None).Frames[0];

        // A GIF frame can be smaller than its canvas; drawing it at /imgdesc/Left and Top places
        // it where the animation would.
        var (canvasWidth, canvasHeight) = ValidateGifDimensions(decoder);
        var first = decoder.Frames[0];
        var converted = new FormatConvertedBitmap(first, PixelFormats.Pbgra32, null, 0);
        // Pbgra32 uses 4 bytes per pixel, so stride is width × 4. The checked context turns an
        // overflow into an exception instead of a short buffer.
        int sourceStride = checked(converted.PixelWidth * 4);
        byte[] pixels = new byte[checked(sourceStride * converted.PixelHeight)];
        converted.CopyPixels(pixels, sourceStride, 0);
        int stride = checked(canvasWidth * 4);
        byte[] canvas = new byte[checked(stride * canvasHeight)];
        Blend(canvas, stride, canvasWidth, canvasHeight, pixels, sourceStride,
            converted.PixelWidth, converted.PixelHeight,
            MetadataInt(first.Metadata, "/imgdesc/Left", 0), MetadataInt(first.Metadata, "/imgdesc/Top", 0));
        return Resize(BitmapSource.Create(canvasWidth, canvasHeight, 96, 96,
            PixelFormats.Pbgra32, null, canvas, stride), width);
    }

    /// <summary>
    /// async void that continues on the UI thread (ConfigureAwait(true)), so view state may be
    /// touched after the await. Each call stores a fresh token source in _download. Pause(true) or
    /// a later BeginLoad replaces it, and every step after the await checks _download ==
    /// cancellation before changing the view.
    /// </summary>
    private async void BeginLoad()
    {
        // An invalid or relative URL hides the view without raising LoadCompleted.
        if (!Uri.TryCreate(SourceUrl, UriKind.Absolute, out var uri))
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Pause(true);
        var cancellation = new CancellationTokenSource();
        _download = cancellation;
        var watch = Stopwatch.StartNew();
        Trace(uri, "view-request", watch);
        try
        {
            // The width is clamped the same way as in TryApplyCached, so both use the same cache
            // key. For example, 4000 becomes 2048 and 10 becomes 32.
            var pending = CachedLoadAsync(uri, Math.Clamp(DecodePixelWidth, 32, 2048));
            // The ring appears only when the result is not already available and nothing, such as
            // a poster, is already shown.
            if (!pending.IsCompletedSuccessfully && Source is null) StartLoadingSpinner();
            // WaitAsync cancels only this view's wait. The shared task keeps running for other
            // views and still fills the cache.
            var decoded = await pending.WaitAsync(cancellation.Token).ConfigureAwait(true);
            // A newer load or a Pause(true) took ownership while this one waited, so this result
            // is discarded.
            if (_download != cancellation || cancellation.IsCancellationRequested) return;
            _frames = decoded.Frames;
            _delays = decoded.Delays;
            _decoded = decoded;
            _frame = 0;
            Source = _frames[0];
            // Recorded so that a later reset to the same URL keeps this Source on screen.
            _displayedUrl = uri.AbsoluteUri;
            _failed = false;
            MinWidth = 32;
            MinHeight = 32;
            Cursor = null;
            StopLoadingSpinner();
            Visibility = Visibility.Visible;
            Trace(uri, "ui-presented", watch);
            LoadCompleted?.Invoke(true);
            ResumeIfVisible();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only the request that still owns the view reports a failure; superseded requests
            // stay silent.
            if (_download == cancellation)
            {
                DiagnosticLog.Write("media",
                    $"Image load failed: {exception.GetType().Name} HRESULT=0x{exception.HResult:X8} status={(exception as HttpRequestException)?.StatusCode?.ToString() ?? "n/a"} host={uri.Host} webp-decoder={File.Exists(Path.Combine(AppContext.BaseDirectory, "CALTATRAWebP.dll"))}");
                StopLoadingSpinner();
                // A newer exact decode may have arrived while this older request
                // failed. Preserve it unless its lifecycle/state callback superseded us too.
                if (Source is not null && _displayedUrl == uri.AbsoluteUri)
                {
                    _failed = false;
                    Visibility = Visibility.Visible;
                    LoadCompleted?.Invoke(true);
                }
                else
                {
                    // Profile assets (file names starting with avatar- or banner-) collapse
                    // quietly. Other media show a clickable placeholder that OnRender draws, and a
                    // click on it retries.
                    _failed = !IsProfileAsset(uri);
                    Source = null;
                    if (_failed)
                    {
                        // The placeholder gets at least 120×52 so its one-line message has room.
                        MinWidth = Math.Max(MinWidth, 120);
                        MinHeight = Math.Max(MinHeight, 52);
                        Cursor = Cursors.Hand;
                        Visibility = Visibility.Visible;
                        InvalidateVisual();
                    }
                    else Visibility = Visibility.Collapsed;
                    LoadCompleted?.Invoke(false);
                }
            }
        }
        finally
        {
            // Ownership is released only if this call still holds it, because a newer BeginLoad
            // may already have stored its own source. This call's own source is disposed in every
            // case.
            if (_download == cancellation)
            {
                _download = null;
                StopLoadingSpinner();
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Checks, in order, the decoded cache, the load in flight, and then the failure backoff. The
    /// backoff is skipped for file URIs and when a disk copy exists, since neither needs the
    /// network. Otherwise it starts DownloadAndDecodeAsync with the current epoch. The continuation
    /// removes the pending entry only if it is still this task, because Invalidate may have removed
    /// it and a newer load taken the key. It records success or failure only if the epoch has not
    /// changed.
    /// </summary>
    private static Task<DecodedMedia> CachedLoadAsync(Uri uri, int decodePixelWidth)
    {
        string key = CacheKey(uri, decodePixelWidth);
        lock (CacheLock)
        {
            if (Cache.TryGetValue(key, out var cached)) return Task.FromResult(cached);
            if (PendingLoads.TryGetValue(key, out var pending)) return pending;
            if (!uri.IsFile && !File.Exists(ExistingDiskPathFor(uri))
                && FailedLoads.TryGetValue(uri.AbsoluteUri, out var failure))
            {
                if (failure.RetryAtUtc > DateTime.UtcNow) return Task.FromException<DecodedMedia>(failure.Error);
                FailedLoads.Remove(uri.AbsoluteUri);
            }
            int epoch = CacheEpochs.GetValueOrDefault(uri.AbsoluteUri);
            var work = DownloadAndDecodeAsync(uri, decodePixelWidth, epoch);
            // A task that has already finished is not registered as pending. Its continuation then
            // runs inline on this thread, which is allowed because Monitor locks are re-entrant.
            if (!work.IsCompleted) PendingLoads[key] = work;
            _ = work.ContinueWith(completed =>
            {
                // Reading Exception marks a fault as observed, so a failure nobody awaits does not
                // surface as an unobserved task exception.
                _ = completed.Exception;
                lock (CacheLock)
                {
                    if (PendingLoads.TryGetValue(key, out var active)
                        && ReferenceEquals(active, completed))
                        PendingLoads.Remove(key);
                    // Coalesce repeated unavailable assets during render/binding churn.
                    // Missing thumbnails are retried periodically instead of repeatedly converting.
                    if (!uri.IsFile && completed.IsFaulted
                        && CacheEpochs.GetValueOrDefault(uri.AbsoluteUri) == epoch)
                    {
                        var exception = completed.Exception.GetBaseException();
                        // Invalid or oversized data and HTTP 404/410 count as missing and wait 300
                        // s before a retry. Any other failure, such as another status code or a
                        // network error, waits 30 s.
                        bool missing = exception is InvalidDataException
                            || exception is HttpRequestException
                            {
                                StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone
                            };
                        // Once 128 URLs are remembered, the entry with the earliest retry time is
                        // dropped before a new one is added.
                        if (FailedLoads.Count >= 128)
                            FailedLoads.Remove(FailedLoads.MinBy(
                                static pair => pair.Value.RetryAtUtc).Key);
                        FailedLoads[uri.AbsoluteUri] = new(exception,
                            DateTime.UtcNow.AddSeconds(missing ? 300 : 30));
                    }
                    else if (completed.IsCompletedSuccessfully
                        && CacheEpochs.GetValueOrDefault(uri.AbsoluteUri) == epoch)
                    {
                        FailedLoads.Remove(uri.AbsoluteUri);
                        // Only network results enter the decoded cache. File URIs are read afresh
                        // each time and never enter the backoff.
                        if (!uri.IsFile) RememberDecoded(key, completed.Result);
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
            return work;
        }
    }

    /// <summary>
    /// Reads from three sources in order: a local file, the disk cache (current or legacy path),
    /// then the network. Disk bytes that fail to decode are deleted and the method calls itself
    /// once with retriedDisk set. The file is gone by then, so that call downloads, and a second
    /// failure propagates. Network bytes are decoded before they are persisted, so bytes that
    /// cannot be decoded never reach disk. Profile assets also get a PNG poster of frame 0 written
    /// in the background, which logs its own errors.
    /// </summary>
    private static async Task<DecodedMedia> DownloadAndDecodeAsync(Uri uri,
        int decodePixelWidth, int epoch, bool retriedDisk = false)
    {
        if (uri.IsFile) return await DecodeSharedAsync(await File.ReadAllBytesAsync(uri.LocalPath).ConfigureAwait(false), decodePixelWidth).ConfigureAwait(false);
        string path = ExistingDiskPathFor(uri);
        if (File.Exists(path))
        {
            // The synchronous read runs on a pool thread so the continuation does not block its
            // caller's thread.
            byte[] cached = await Task.Run(() => File.ReadAllBytes(path)).ConfigureAwait(false);
            try
            {
                var decoded = await DecodeSharedAsync(cached, decodePixelWidth).ConfigureAwait(false);
                if (IsProfileAsset(uri))
                    _ = PersistPosterAsync(uri, decoded.Frames[0], epoch);
                return decoded;
            }
            catch when (!retriedDisk)
            {
                // A cancelled/truncated write can leave a valid header followed by invalid
                // image data. Replace that entry exactly once with a fresh origin response.
                await Task.Run(() => File.Delete(path)).ConfigureAwait(false);
                return await DownloadAndDecodeAsync(uri, decodePixelWidth, epoch, true)
                    .ConfigureAwait(false);
            }
        }
        // Shares the byte download with any concurrent load of the same URL and epoch, even one
        // that asks for another width.
        byte[] bytes = await SharedDownloadAsync(uri, epoch).ConfigureAwait(false);
        var media = await DecodeSharedAsync(bytes, decodePixelWidth).ConfigureAwait(false);
        // Persistence is awaited, but it logs rather than throws, so a disk problem does not fail
        // a good load.
        await PersistDownloadedBytesAsync(uri, bytes, epoch).ConfigureAwait(false);
        if (IsProfileAsset(uri))
            _ = PersistPosterAsync(uri, media.Frames[0], epoch);
        return media;
    }

    /// <summary>
    /// The key includes the epoch, so loads started after Invalidate never join a download begun
    /// before it. The entry is always registered, and its continuation removes it only if it is
    /// still the same task.
    /// </summary>
    private static Task<byte[]> SharedDownloadAsync(Uri uri, int epoch)
    {
        string key = uri.AbsoluteUri + "#epoch=" + epoch;
        lock (CacheLock)
        {
            if (PendingDownloads.TryGetValue(key, out var pending)) return pending;
            var work = DownloadBytesAsync(uri);
            PendingDownloads[key] = work;
            _ = work.ContinueWith(completed =>
            {
                _ = completed.Exception;
                lock (CacheLock)
                    if (PendingDownloads.TryGetValue(key, out var active)
                        && ReferenceEquals(active, completed))
                        PendingDownloads.Remove(key);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
            return work;
        }
    }

    /// <summary>
    /// ResponseHeadersRead returns as soon as headers arrive, so the client Timeout does not cover
    /// the body; the stall token below does. EnsureSuccessStatusCode throws HttpRequestException
    /// carrying StatusCode, which the backoff inspects.
    /// </summary>
    private static async Task<byte[]> DownloadBytesAsync(Uri uri)
    {
        var watch = Stopwatch.StartNew();
        Trace(uri, "origin-start", watch);
        using HttpResponseMessage response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        Trace(uri, "origin-headers", watch);
        response.EnsureSuccessStatusCode();
        long? expectedBytes = response.Content.Headers.ContentLength;
        // The nullable pattern lets a response without Content-Length through; the running total
        // below still enforces the cap.
        if (expectedBytes is > MaximumDownloadBytes)
            throw new InvalidDataException("Media file is too large.");
        await using var network = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var collected = new MemoryStream();
        // Reads in 80 KiB blocks into a growing MemoryStream.
        var block = new byte[80 * 1024];
        int read;
        // Client.Timeout ends with the headers; a body that stops arriving is cancelled here, as that timeout is.
        using var stalled = new CancellationTokenSource(Client.Timeout);
        while ((read = await network.ReadAsync(block, stalled.Token).ConfigureAwait(false)) > 0)
        {
            // The stall timer restarts after every read that returns data, so only 20 s with no
            // data cancels. A slow but steady body may take longer than 20 s in total.
            stalled.CancelAfter(Client.Timeout);
            // Checked before writing, so the buffer never grows past the cap.
            if (collected.Length + read > MaximumDownloadBytes)
                throw new InvalidDataException("Media file is too large.");
            await collected.WriteAsync(block.AsMemory(0, read)).ConfigureAwait(false);
        }
        Trace(uri, "origin-body", watch);
        return collected.ToArray();
    }

    /// <summary>
    /// First writes a marker file holding a fresh GUID to the private temp directory. Then, under
    /// CacheLock and only if the epoch still matches, it passes the bytes, final path, marker and
    /// id to MediaCacheTransaction.ReplaceFileFromTemporary. Because the epoch check and the
    /// replace share the lock with Invalidate, Invalidate either runs first, so the write is
    /// skipped, or afterwards, so it deletes the new file. The directory is then trimmed to its
    /// budget, and the marker is deleted in every case.
    /// </summary>
    private static async Task PersistDownloadedBytesAsync(Uri uri, byte[] bytes, int epoch)
    {
        string path = DiskPathFor(uri);
        byte[] transactionId = Guid.NewGuid().ToByteArray();
        string commitPath = Path.Combine(AppInfo.PrivateTempDirectory,
            "media-" + Convert.ToHexString(transactionId) + ".commit");
        try
        {
            await File.WriteAllBytesAsync(commitPath, transactionId).ConfigureAwait(false);
            await Task.Run(() =>
            {
                lock (CacheLock)
                {
                    // An offline Clear Cache between decode and persistence must also
                    // prevent this older bitmap from being recreated on disk.
                    if (CacheEpochs.GetValueOrDefault(uri.AbsoluteUri) == epoch)
                        MediaCacheTransaction.ReplaceFileFromTemporary(bytes, path,
                            commitPath, transactionId);
                }
                TrimDiskCache(CacheDirectoryFor(uri), CacheBudgetFor(uri));
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            DiagnosticLog.Write("media", "Media cache write failed: " + exception.Message);
        }
        finally { try { File.Delete(commitPath); } catch (IOException) { } }
    }

    /// <summary>
    /// Encodes frame 0 as PNG in memory and commits it to "&lt;hash&gt;.bin.poster.png" with the
    /// same marker and epoch scheme as the media bytes. If the epoch still matches after the write,
    /// it loads the file back as a frozen poster into the memory cache. The epoch is checked again
    /// there because Invalidate may have run during the disk write.
    /// </summary>
    private static async Task PersistPosterAsync(Uri uri, BitmapSource poster, int epoch)
    {
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(poster is BitmapFrame frame
                ? BitmapFrame.Create(frame)
                : BitmapFrame.Create(poster));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            DiagnosticLog.Write("profile-media", $"poster-persist-start asset={AssetHash(uri)} bytes={memory.Length}");
            var snapshot = memory.ToArray();
            byte[] transactionId = Guid.NewGuid().ToByteArray();
            string transactionPath = Path.Combine(AppInfo.PrivateTempDirectory,
                "poster-" + Convert.ToHexString(transactionId) + ".commit");
            await File.WriteAllBytesAsync(transactionPath, transactionId).ConfigureAwait(false);
            string finalPath;
            try
            {
                finalPath = await Task.Run(() =>
                {
                    string path = PosterDiskPathFor(uri);
                    lock (CacheLock)
                    {
                        if (CacheEpochs.GetValueOrDefault(uri.AbsoluteUri) == epoch)
                            MediaCacheTransaction.ReplaceFileFromTemporary(snapshot, path,
                                transactionPath, transactionId);
                    }
                    TrimDiskCache(CacheDirectoryFor(uri), CacheBudgetFor(uri));
                    return path;
                }).ConfigureAwait(false);
            }
            finally { try { File.Delete(transactionPath); } catch (IOException) { } }
            DiagnosticLog.Write("profile-media", $"poster-committed asset={AssetHash(uri)} bytes={snapshot.Length}");
            lock (CacheLock)
            {
                if (CacheEpochs.GetValueOrDefault(uri.AbsoluteUri) == epoch)
                    RememberPoster(uri, CreateFrozenPoster(path: finalPath));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            DiagnosticLog.Write("profile-media", "Avatar poster cache write failed: " + exception.Message);
        }
    }

    /// <summary>
    /// The key is the SHA-256 of the bytes plus the width. The method returns a live weak-cache
    /// result or joins a decode in flight, and otherwise runs Decode on the pool. The continuation
    /// removes the in-flight entry and, on success, stores a weak reference.
    /// </summary>
    internal static Task<DecodedMedia> DecodeSharedAsync(byte[] bytes, int decodePixelWidth)
    {
        string key = Convert.ToHexString(SHA256.HashData(bytes)) + ":" + decodePixelWidth;
        lock (CacheLock)
        {
            if (ContentCache.TryGetValue(key, out var reference) && reference.TryGetTarget(out var decoded))
                return Task.FromResult(decoded);
            if (ContentLoads.TryGetValue(key, out var pending)) return pending;
            // CancellationToken.None is passed because the decode is shared; no single caller may
            // stop it.
            var decode = Task.Run(() =>
            {
                Interlocked.Increment(ref ContentDecodeCount);
                return Decode(bytes, decodePixelWidth, CancellationToken.None);
            });
            ContentLoads[key] = decode;
            _ = decode.ContinueWith(completed =>
            {
                lock (CacheLock)
                {
                    ContentLoads.Remove(key);
                    if (completed.IsCompletedSuccessfully)
                    {
                        // Keep only a bounded recent-content map (not an unlimited archive).
                        if (ContentCache.Count >= 2048)
                            ContentCache.Clear();
                        ContentCache[key] = new(completed.Result);
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
            return decode;
        }
    }

    /// <summary>
    /// WebP images decode to a single frame with no delays. Other formats are validated first.
    /// Stills and single-frame GIFs decode through BitmapImage at a reduced size, and multi-frame
    /// GIFs go to CompositeGif. EstimatedBytes for a still is width × height × 4.
    /// </summary>
    private static DecodedMedia Decode(byte[] bytes, int decodePixelWidth,
        CancellationToken cancellationToken)
    {
        if (PortableWebP.IsWebP(bytes))
        {
            var webp = PortableWebP.Decode(bytes, decodePixelWidth);
            return new DecodedMedia([webp], [], (long)webp.PixelWidth * webp.PixelHeight * 4);
        }

        using var stream = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        ValidateImageDimensions(decoder);
        if (decoder is not GifBitmapDecoder || decoder.Frames.Count == 1)
        {
            int sourceWidth = decoder.Frames[0].PixelWidth;
            int sourceHeight = decoder.Frames[0].PixelHeight;
            // The scale never enlarges, respects the requested width, and caps the area at 4 M
            // pixels. For example, 6000×4000 at width 2048 gives min(0.341, 0.408) = 0.341, which
            // yields 2048×1365. For large near-square images the area cap wins.
            double decodeScale = Math.Min(1, (double)decodePixelWidth / sourceWidth);
            // Keep a large still image from ballooning the shared decoded-media working set.
            decodeScale = Math.Min(decodeScale,
                Math.Sqrt(4_000_000.0 / ((long)sourceWidth * sourceHeight)));
            // BitmapDecoder.Create has already read from the stream, so it is rewound before
            // BitmapImage reads it again.
            stream.Position = 0;
            var decodedImage = new BitmapImage();
            decodedImage.BeginInit();
            // OnLoad decodes fully inside EndInit, so the stream may be disposed when the method
            // returns.
            decodedImage.CacheOption = BitmapCacheOption.OnLoad;
            decodedImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            decodedImage.StreamSource = stream;
            decodedImage.DecodePixelWidth = Math.Max(1, (int)(sourceWidth * decodeScale));
            decodedImage.DecodePixelHeight = Math.Max(1, (int)(sourceHeight * decodeScale));
            decodedImage.EndInit();
            // Copying into a frozen bitmap lets an image decoded on a pool thread be shown on the
            // UI thread.
            var image = DetachBitmap(decodedImage);
            return new DecodedMedia([image], [],
                (long)image.PixelWidth * image.PixelHeight * 4);
        }
        return CompositeGif(decoder, decodePixelWidth, cancellationToken);
    }

    /// <summary>
    /// Rejects input with no frames, a zero-size first frame, or a first frame above 40 M pixels.
    /// Only the first frame is checked here; GIFs get further checks.
    /// </summary>
    private static void ValidateImageDimensions(BitmapDecoder decoder)
    {
        if (decoder.Frames.Count == 0) throw new InvalidDataException("Media contains no image frames.");
        if (decoder.Frames[0].PixelWidth < 1 || decoder.Frames[0].PixelHeight < 1 ||
            (long)decoder.Frames[0].PixelWidth * decoder.Frames[0].PixelHeight > 40_000_000)
            throw new InvalidDataException("Media dimensions exceed the safe decoder limit.");
    }

    /// <summary>
    /// Takes the canvas size from the GIF logical screen descriptor, falling back to the largest
    /// frame. Each side must be 1–4096, canvas area × frame count must stay within
    /// MaximumAnimationPixels, and no frame's area may exceed the canvas area.
    /// </summary>
    private static (int Width, int Height) ValidateGifDimensions(BitmapDecoder decoder)
    {
        int canvasWidth = MetadataInt(decoder.Metadata, "/logscrdesc/Width",
            decoder.Frames.Max(static frame => frame.PixelWidth));
        int canvasHeight = MetadataInt(decoder.Metadata, "/logscrdesc/Height",
            decoder.Frames.Max(static frame => frame.PixelHeight));
        if (canvasWidth is <= 0 or > 4096 || canvasHeight is <= 0 or > 4096)
            throw new InvalidDataException("GIF dimensions are invalid.");
        if ((long)canvasWidth * canvasHeight * decoder.Frames.Count > MaximumAnimationPixels)
            throw new InvalidDataException("GIF animation is too complex.");
        if (decoder.Frames.Any(frame => (long)frame.PixelWidth * frame.PixelHeight > (long)canvasWidth * canvasHeight))
            throw new InvalidDataException("GIF frame dimensions exceed its canvas.");
        return (canvasWidth, canvasHeight);
    }

    /// <summary>
    /// The budget is 24 MiB minus 512 bytes per frame, divided by 4 bytes per pixel, giving pixels
    /// shared across all frames. The output width is the smallest of canvas width, requested width
    /// and the width that fits the budget. Example: a 500×500 canvas with 100 frames at width 512
    /// gives (25,165,824 − 51,200) / 4 = 6,278,656 pixels. sqrt(6,278,656 / 25,000,000) × 500 ≈
    /// 250.6, so frames are 250×250.
    /// </summary>
    private static DecodedMedia CompositeGif(BitmapDecoder decoder, int decodePixelWidth,
        CancellationToken cancellationToken)
    {
        var (fullWidth, fullHeight) = ValidateGifDimensions(decoder);
        long maximumPixels = (24L * 1024 * 1024 - decoder.Frames.Count * 512L)
            / 4L;
        // The budget cannot hold even one pixel per frame once the frame count reaches 48,771.
        if (maximumPixels < decoder.Frames.Count)
            throw new InvalidDataException("GIF timing/bitmap metadata exceeds the safe animation-memory budget.");
        int decodedWidth = Math.Min(fullWidth, Math.Min(decodePixelWidth,
            Math.Max(1, (int)Math.Floor(fullWidth * Math.Sqrt((double)maximumPixels
                / ((long)fullWidth * fullHeight * decoder.Frames.Count))))));
        int originalWidth = fullWidth, originalHeight = fullHeight;
        double scale = (double)decodedWidth / originalWidth;
        fullWidth = decodedWidth;
        fullHeight = Math.Max(1, (int)Math.Round(originalHeight * scale));
        int stride = checked(fullWidth * 4);
        byte[] canvas = new byte[checked(stride * fullHeight)];
        var frames = new List<BitmapSource>(decoder.Frames.Count);
        var delays = new List<TimeSpan>(decoder.Frames.Count);

        foreach (var source in decoder.Frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A copy of the canvas taken before drawing, which disposal method 3 restores after
            // this frame.
            var before = (byte[])canvas.Clone();
            var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            // Frames are scaled before blending, and their offsets are scaled and rounded to
            // match, so compositing happens at the output size.
            var scaledSource = scale < 1
                ? DetachBitmap(new TransformedBitmap(converted, new ScaleTransform(scale, scale)))
                : DetachBitmap(converted);
            int sourceStride = checked(scaledSource.PixelWidth * 4);
            byte[] pixels = new byte[checked(sourceStride * scaledSource.PixelHeight)];
            scaledSource.CopyPixels(pixels, sourceStride, 0);
            int left = (int)Math.Round(MetadataInt(source.Metadata, "/imgdesc/Left", 0) * scale);
            int top = (int)Math.Round(MetadataInt(source.Metadata, "/imgdesc/Top", 0) * scale);
            Blend(canvas, stride, fullWidth, fullHeight, pixels, sourceStride,
                scaledSource.PixelWidth, scaledSource.PixelHeight, left, top);
            var image = BitmapSource.Create(fullWidth, fullHeight, 96, 96,
                PixelFormats.Pbgra32, null, (byte[])canvas.Clone(), stride);
            image.Freeze();
            frames.Add(Resize(image, decodedWidth));
            delays.Add(FrameDelay(source));

            // Disposal 2 clears this frame's rectangle to transparent, and 3 restores the
            // snapshot. Any other value, including the default 1 when metadata is missing, keeps
            // the composed pixels under the next frame.
            int disposal = MetadataInt(source.Metadata, "/grctlext/Disposal", 1);
            if (disposal == 2) Clear(canvas, stride, fullWidth, fullHeight, left, top, scaledSource.PixelWidth, scaledSource.PixelHeight);
            else if (disposal == 3) canvas = before;
        }

        // The estimate counts 4 bytes per pixel per frame plus 512 bytes of overhead per frame,
        // the same overhead the budget above reserves.
        long bytes = frames.Sum(static frame => (long)frame.PixelWidth * frame.PixelHeight * 4)
            + frames.Count * 512L;
        return new DecodedMedia(frames, delays, bytes);
    }

    /// <summary>
    /// Downscales only. Images already within the width are still copied into a detached, frozen
    /// bitmap.
    /// </summary>
    private static BitmapSource Resize(BitmapSource source, int maximumWidth)
    {
        if (source.PixelWidth <= maximumWidth) return DetachBitmap(source);
        double scale = (double)maximumWidth / source.PixelWidth;
        return DetachBitmap(new TransformedBitmap(source, new ScaleTransform(scale, scale)));
    }

    private static BitmapSource DetachBitmap(BitmapSource source)
    {
        // Bits are rounded up to whole bytes; for example, 10 pixels at 1 bit per pixel give (10 +
        // 7) / 8 = 2 bytes.
        int stride = checked((source.PixelWidth * source.Format.BitsPerPixel + 7) / 8);
        byte[] pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        var detached = BitmapSource.Create(source.PixelWidth, source.PixelHeight,
            source.DpiX, source.DpiY, source.Format, source.Palette, pixels, stride);
        detached.Freeze();
        return detached;
    }

    /// <summary>
    /// Premultiplied source-over per channel: result = src + dst × (255 − α) / 255, in integer
    /// arithmetic. Fully transparent pixels are skipped, and source pixels outside the target are
    /// clipped. Example: α = 128, source 100 and target 200 give 100 + 200 × 127 / 255 = 199.
    /// </summary>
    private static void Blend(byte[] target, int targetStride, int targetWidth, int targetHeight,
        byte[] source, int sourceStride, int sourceWidth, int sourceHeight, int left, int top)
    {
        for (int y = 0; y < sourceHeight; y++)
        {
            int targetY = top + y;
            if (targetY < 0 || targetY >= targetHeight) continue;
            for (int x = 0; x < sourceWidth; x++)
            {
                int targetX = left + x;
                if (targetX < 0 || targetX >= targetWidth) continue;
                int s = y * sourceStride + x * 4;
                byte alpha = source[s + 3];
                if (alpha == 0) continue;
                int t = targetY * targetStride + targetX * 4;
                int inverse = 255 - alpha;
                target[t] = (byte)(source[s] + target[t] * inverse / 255);
                target[t + 1] = (byte)(source[s + 1] + target[t + 1] * inverse / 255);
                target[t + 2] = (byte)(source[s + 2] + target[t + 2] * inverse / 255);
                target[t + 3] = (byte)(alpha + target[t + 3] * inverse / 255);
            }
        }
    }

    /// <summary>
    /// The rectangle is clamped to the canvas before each row is zeroed. A rectangle entirely
    /// outside the canvas clears nothing.
    /// </summary>
    private static void Clear(byte[] pixels, int stride, int width, int height,
        int left, int top, int clearWidth, int clearHeight)
    {
        int minimumX = Math.Clamp(left, 0, width);
        int maximumX = Math.Clamp(left + clearWidth, 0, width);
        int minimumY = Math.Clamp(top, 0, height);
        int maximumY = Math.Clamp(top + clearHeight, 0, height);
        for (int y = minimumY; y < maximumY; y++)
            Array.Clear(pixels, y * stride + minimumX * 4, (maximumX - minimumX) * 4);
    }

    /// <summary>
    /// Returns the fallback when the metadata is not BitmapMetadata, the query has no value, or
    /// reading or converting the value throws.
    /// </summary>
    private static int MetadataInt(ImageMetadata? metadata, string query, int fallback)
    {
        try
        {
            var bitmapMetadata = metadata as BitmapMetadata;
            if (bitmapMetadata is null) return fallback;
            object? value = bitmapMetadata.GetQuery(query);
            return value is null ? fallback : Convert.ToInt32(value);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// GIF delays are stored in hundredths of a second; a missing value counts as 10, which is 100
    /// ms. The result is clamped to 30 ms–10 s, so a delay of 0 or 1 plays at 30 ms.
    /// </summary>
    private static TimeSpan FrameDelay(BitmapFrame frame) =>
        TimeSpan.FromMilliseconds(Math.Clamp(MetadataInt(frame.Metadata,
            "/grctlext/Delay", 10) * 10, 30, 10000));

    /// <summary>
    /// Immutable decode result. Frame timing comes from wall-clock time since construction, so
    /// every view sharing an instance shows the same frame together.
    /// </summary>
    internal sealed class DecodedMedia
    {
        private readonly long[] _ends;
        private readonly long _epoch = Environment.TickCount64;
        private readonly long _cycleMilliseconds;
        public DecodedMedia(IReadOnlyList<BitmapSource> frames, IReadOnlyList<TimeSpan> delays, long estimatedBytes)
        {
            Frames = frames;
            Delays = delays;
            EstimatedBytes = estimatedBytes;
            // _ends holds cumulative frame end times in milliseconds, each delay counted as at
            // least 30 ms; the last value is the cycle length.
            _ends = new long[delays.Count];
            long elapsed = 0;
            for (int i = 0; i < delays.Count; i++)
            {
                elapsed += Math.Max(30, (long)delays[i].TotalMilliseconds);
                _ends[i] = elapsed;
            }
            _cycleMilliseconds = elapsed;
        }
        public IReadOnlyList<BitmapSource> Frames { get; }
        public IReadOnlyList<TimeSpan> Delays { get; }
        public long EstimatedBytes { get; }
        /// <summary>
        /// Example: delays of 100, 50 and 200 ms give ends 100, 150 and 350 and a 350 ms cycle.
        /// 1,120 ms after creation the position is 70; searching 71 misses with insertion index 0,
        /// so frame 0 is shown. At position 100, searching 101 gives index 1, so a frame's end
        /// instant already belongs to the next frame. Media without delays always return 0.
        /// </summary>
        public int FrameAt(long now)
        {
            if (_cycleMilliseconds <= 0 || _ends.Length == 0) return 0;
            long position = Math.Max(0, now - _epoch) % _cycleMilliseconds;
            int result = Array.BinarySearch(_ends, position + 1);
            return result < 0 ? ~result : result;
        }
    }

    /// <summary>
    /// Picks one of three cache subdirectories: GIF previews by host suffix, profile assets by file
    /// name, and everything else. Each has its own budget in CacheBudgetFor.
    /// </summary>
    private static string CacheDirectoryFor(Uri uri)
    {
        bool gif = uri.Host.EndsWith("giphy.com", StringComparison.OrdinalIgnoreCase);
        bool profile = IsProfileAsset(uri);
        string root = gif ? "gif-previews" : profile ? "avatars" : "media";
        return Path.Combine(LauncherSettings.DataDirectory, "cache", root);
    }

    private static string CacheKey(Uri uri, int decodePixelWidth) => uri.AbsoluteUri + "#w=" + decodePixelWidth;

    /// <summary>
    /// Decided only by the last path segment starting with avatar- or banner-, ignoring case; the
    /// query string plays no part.
    /// </summary>
    private static bool IsProfileAsset(Uri uri)
    {
        string name = Path.GetFileName(uri.AbsolutePath);
        return name.StartsWith("avatar-", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("banner-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file name is the lowercase hex SHA-256 of the absolute URI, 64 characters, followed by
    /// ".bin".
    /// </summary>
    private static string DiskPathFor(Uri uri)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri));
        return Path.Combine(CacheDirectoryFor(uri), Convert.ToHexString(hash).ToLowerInvariant() + ".bin");
    }

    private static string PosterDiskPathFor(Uri uri) => DiskPathFor(uri) + ".poster.png";

    // Earlier app builds could cache the same profile image under the HTTP scheme.
    private static string? LegacyProfileDiskPathFor(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !IsProfileAsset(uri)
            || !uri.Host.Equals("launcher-origin.example", StringComparison.OrdinalIgnoreCase))
            return null;
        return DiskPathFor(new UriBuilder(uri) { Scheme = Uri.UriSchemeHttp, Port = -1 }.Uri);
    }

    /// <summary>
    /// Prefers the current path and falls back to the legacy path only when the current file is
    /// missing and the legacy one exists. New writes always go to DiskPathFor.
    /// </summary>
    private static string ExistingDiskPathFor(Uri uri)
    {
        string path = DiskPathFor(uri);
        return File.Exists(path) || LegacyProfileDiskPathFor(uri) is not { } legacy
            || !File.Exists(legacy) ? path : legacy;
    }

    /// <summary>
    /// Budgets for TrimDiskCache: 16 MiB for GIF previews, 24 MiB for profile assets and 64 MiB for
    /// other media.
    /// </summary>
    private static long CacheBudgetFor(Uri uri)
    {
        if (uri.Host.EndsWith("giphy.com", StringComparison.OrdinalIgnoreCase)) return 16L * 1024 * 1024;
        return IsProfileAsset(uri) ? 24L * 1024 * 1024 : 64L * 1024 * 1024;
    }

    /// <summary>
    /// Deletes .bin and .poster.png files, oldest write time first, until the total fits the
    /// budget. Example: with a 24 MiB budget, 30 MiB in total and the two oldest files at 4 MiB and
    /// 3 MiB, both go and 23 MiB remain. Refresh skips a file another writer already removed, and
    /// any error stops trimming quietly.
    /// </summary>
    private static void TrimDiskCache(string directory, long maximumBytes)
    {
        try
        {
            var files = new DirectoryInfo(directory).EnumerateFiles("*")
                .Where(static file => file.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
                    || file.Name.EndsWith(".poster.png", StringComparison.OrdinalIgnoreCase))
                .OrderBy(static file => file.LastWriteTimeUtc).ToList();
            long total = files.Sum(static file => file.Length);
            foreach (var file in files)
            {
                if (total <= maximumBytes) break;
                file.Refresh();
                if (!file.Exists) continue;
                long length = file.Length;
                file.Delete();
                total -= length;
            }
        }
        catch { }
    }

    /// <summary>
    /// Tries the exact key first, then the widest decode of the same URL at any width, then an
    /// in-memory poster. Only the first sets exact. The poster branch leaves _decoded null, so
    /// Advance will not animate it.
    /// </summary>
    private bool TryApplyCached(out bool exact)
    {
        exact = false;
        if (!Uri.TryCreate(SourceUrl, UriKind.Absolute, out var uri)) return false;
        string key = CacheKey(uri, Math.Clamp(DecodePixelWidth, 32, 2048));
        lock (CacheLock)
        {
            if (!Cache.TryGetValue(key, out var media))
            {
                string prefix = uri.AbsoluteUri + "#w=";
                media = Cache.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(static pair => pair.Value).OrderByDescending(static value => value.Frames[0].PixelWidth).FirstOrDefault();
                if (media is null)
                {
                    if (!Posters.TryGetValue(uri.AbsoluteUri, out var poster)
                        && !ProfilePosters.TryGetValue(uri.AbsoluteUri, out poster)) return false;
                    _frames = [poster];
                    _delays = Array.Empty<TimeSpan>();
                    Source = poster;
                    _displayedUrl = uri.AbsoluteUri;
                    Visibility = Visibility.Visible;
                    return true;
                }
            }
            else exact = true;
            _decoded = media;
            _frames = media.Frames;
            _delays = media.Delays;
        }
        _frame = 0;
        Source = _frames[0];
        _displayedUrl = uri.AbsoluteUri;
        Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Fills the caches without a view; failures are swallowed here, though CachedLoadAsync still
    /// records them in the backoff.
    /// </summary>
    public static async Task WarmAsync(string? url, int decodePixelWidth)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try { await CachedLoadAsync(uri, Math.Clamp(decodePixelWidth, 32, 2048)).ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// Bumps the epoch, clears the backoff, and drops pending loads, whose running tasks continue
    /// but fail the epoch check. It then removes cached decodes and posters with their order
    /// entries and deletes the disk files. Views already showing the old bitmap keep it until they
    /// reload.
    /// </summary>
    public static void Invalidate(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        string prefix = uri.AbsoluteUri + "#w=";
        lock (CacheLock)
        {
            // A Task cancellation does not necessarily stop a worker thread or an
            // already-running decoder. A generation tag, not the task identity, is the
            // reliable ownership proof for asynchronous profile asset replacement.
            CacheEpochs[uri.AbsoluteUri] = CacheEpochs.GetValueOrDefault(uri.AbsoluteUri) + 1;
            FailedLoads.Remove(uri.AbsoluteUri);
            foreach (string key in PendingLoads.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                PendingLoads.Remove(key);
            foreach (string key in Cache.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            {
                // The total is recomputed instead of subtracted, because one DecodedMedia may be
                // stored under several keys.
                if (Cache.Remove(key)) _cachedBytes = Cache.Values.Distinct().Sum(static value => value.EstimatedBytes);
            }
            if (CacheOrder.Count > 0)
            {
                var retained = CacheOrder.Where(key => !key.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
                CacheOrder.Clear();
                foreach (string key in retained) CacheOrder.Enqueue(key);
            }
            if (Posters.Remove(uri.AbsoluteUri, out var poster))
                _posterBytes -= (long)poster.PixelWidth * poster.PixelHeight * 4L;
            if (ProfilePosters.Remove(uri.AbsoluteUri, out var profilePoster))
                _profilePosterBytes -= (long)profilePoster.PixelWidth * profilePoster.PixelHeight * 4L;
            if (PosterOrder.Count > 0)
            {
                var retainedPosters = PosterOrder.Where(key => !string.Equals(key, uri.AbsoluteUri,
                    StringComparison.Ordinal)).ToArray();
                PosterOrder.Clear();
                foreach (string key in retainedPosters) PosterOrder.Enqueue(key);
            }
            if (ProfilePosterOrder.Count > 0)
            {
                var retainedPosters = ProfilePosterOrder.Where(key => !string.Equals(key,
                    uri.AbsoluteUri, StringComparison.Ordinal)).ToArray();
                ProfilePosterOrder.Clear();
                foreach (string key in retainedPosters) ProfilePosterOrder.Enqueue(key);
            }

            try
            {
                string path = DiskPathFor(uri);
                if (File.Exists(path)) File.Delete(path);
                if (LegacyProfileDiskPathFor(uri) is { } legacy && File.Exists(legacy))
                    File.Delete(legacy);
                string posterPath = PosterDiskPathFor(uri);
                if (File.Exists(posterPath)) File.Delete(posterPath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Empties memory caches only. Disk files, loads in flight, the backoff and epochs stay, so a
    /// load finishing later can still add to Cache.
    /// </summary>
    public static void ClearMemoryCache()
    {
        lock (CacheLock)
        {
            Cache.Clear(); CacheOrder.Clear(); ContentCache.Clear(); _cachedBytes = 0;
            Posters.Clear(); PosterOrder.Clear(); _posterBytes = 0;
            ProfilePosters.Clear(); ProfilePosterOrder.Clear(); _profilePosterBytes = 0;
        }
    }

    /// <summary>
    /// Animates only when the view is loaded and visible, has at least two frames, autoplay is on
    /// and Windows client-area animation is enabled. Each registration takes a new ticket.
    /// </summary>
    private void ResumeIfVisible()
    {
        if (!IsLoaded || !IsVisible || _frames.Count < 2 || !DefaultAutoplay || !SystemParameters.ClientAreaAnimation) return;
        if (_clockRegistered) return;
        _clockRegistered = true;
        _animationFailures = 0;
        GlobalAnimationClock.Register(this, ++_clockTicket);
    }

    /// <summary>
    /// Returning false makes the clock remove this entry, and clearing _clockRegistered lets a
    /// later ResumeIfVisible register again. Source changes only when the frame index changes.
    /// </summary>
    private bool Advance(long now, int ticket)
    {
        if (ticket != _clockTicket) return false;
        if (!_clockRegistered || _frames.Count < 2 || !IsVisible || !IsLoaded
            || _decoded is null)
        {
            _clockRegistered = false;
            return false;
        }
        int frame = _decoded.FrameAt(now);
        if (_frame != frame)
        {
            _frame = frame;
            Source = _frames[_frame];
        }
        return true;
    }

    /// <summary>
    /// Bumping the ticket retires the current clock entry at once; the next tick drops it. With
    /// cancelDownload set, it also cancels BeginLoad's wait and releases ownership.
    /// </summary>
    private void Pause(bool cancelDownload)
    {
        _clockRegistered = false;
        _clockTicket++;
        if (!cancelDownload) return;
        _download?.Cancel();
        _download = null;
        StopLoadingSpinner();
    }

    /// <summary>
    /// Registers with the loading clock only once; AdvanceLoading clears the flag when it
    /// unregisters.
    /// </summary>
    private void StartLoadingSpinner()
    {
        _isLoading = true;
        if (!_loadingRegistered)
        {
            _loadingRegistered = true;
            GlobalLoadingClock.Register(this);
        }
        InvalidateVisual();
    }

    private void StopLoadingSpinner()
    {
        if (!_isLoading) return;
        _isLoading = false;
        InvalidateVisual();
    }

    /// <summary>
    /// In the failed state it draws a bordered box with the retry message centred vertically and
    /// skips the ring. Otherwise the ring is drawn over whatever the base Image rendered.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (_failed)
        {
            drawingContext.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x14, 0x1d, 0x25)),
                new Pen(new SolidColorBrush(Color.FromRgb(0x37, 0x44, 0x4e)), 1),
                new Rect(0.5, 0.5, Math.Max(1, ActualWidth - 1), Math.Max(1, ActualHeight - 1)), 3, 3);
            var label = new FormattedText("Media unavailable · click to retry",
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, new SolidColorBrush(Color.FromRgb(0x99, 0xa5, 0xaf)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(label, new Point(8, Math.Max(4, (ActualHeight - label.Height) / 2)));
            return;
        }
        if (!_isLoading) return;
        DrawLoadingRing(drawingContext, ActualWidth, ActualHeight, _loadingAngle);
    }

    /// <summary>The loading ring, shared with LoadingSpinner.</summary>
    internal static void DrawLoadingRing(DrawingContext drawingContext, double width, double height, double angle)
    {
        if (width <= 2 || height <= 2) return;
        double diameter = Math.Min(24, Math.Min(width, height));
        var center = new Point(width / 2, height / 2);
        double radius = Math.Max(2, diameter / 2 - 2);
        drawingContext.DrawEllipse(null, LoadingTrackPen, center, radius, radius);
        double start = (angle - 90) * Math.PI / 180;
        double end = (angle + 150) * Math.PI / 180;
        var first = new Point(center.X + Math.Cos(start) * radius, center.Y + Math.Sin(start) * radius);
        var last = new Point(center.X + Math.Cos(end) * radius, center.Y + Math.Sin(end) * radius);
        var arc = new PathFigure { StartPoint = first };
        arc.Segments.Add(new ArcSegment(last, new Size(radius, radius), 0, true, SweepDirection.Clockwise, true));
        drawingContext.DrawGeometry(null, LoadingAccentPen, new PathGeometry([arc]));
    }

    /// <summary>
    /// Each 50 ms tick adds 18°, so the ring turns once per second (20 ticks).
    /// </summary>
    private bool AdvanceLoading()
    {
        if (!_loadingRegistered || !_isLoading || !IsLoaded || !IsVisible)
        {
            _loadingRegistered = false;
            return false;
        }
        _loadingAngle = (_loadingAngle + 18) % 360;
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Frozen so the static pens can be shared by every view without change tracking.
    /// </summary>
    private static Pen FrozenPen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// A single 30 ms timer at Background priority drives all animated views. Weak references let a
    /// discarded view be collected while it is still listed.
    /// </summary>
    private static class GlobalAnimationClock
    {
        private static readonly List<(WeakReference<AnimatedMedia> View, int Ticket)> Views = new();
        private static readonly DispatcherTimer Timer = new(TimeSpan.FromMilliseconds(30),
            DispatcherPriority.Background, Tick, System.Windows.Application.Current.Dispatcher);
        private static long _registrations;
        /// <summary>
        /// The DispatcherTimer constructor that takes a callback starts the timer, so it is stopped
        /// here until the first Register.
        /// </summary>
        static GlobalAnimationClock() => Timer.Stop();
        public static void Register(AnimatedMedia view, int ticket)
        {
            Views.Add((new WeakReference<AnimatedMedia>(view), ticket));
            _registrations++;
            if (!Timer.IsEnabled) Timer.Start();
        }
        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. One view may have several entries
        /// from old tickets; those return false or are retired and get removed.
        /// </summary>
        private static void Tick(object? sender, EventArgs args)
        {
            long now = Environment.TickCount64;
            // If Register runs during the tick, this snapshot differs from the counter afterwards
            // and the timer keeps running.
            long registrationsBeforeEnumeration = _registrations;
            bool active = false;
            for (int i = Views.Count - 1; i >= 0; i--)
            {
                var (reference, ticket) = Views[i];
                if (!reference.TryGetTarget(out var view)) { Views.RemoveAt(i); continue; }
                try
                {
                    if (!view.Advance(now, ticket))
                    {
                        Views.RemoveAt(i);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions are counted only for the current ticket; a retired ticket's entry
                    // is just removed.
                    if (ticket != view._clockTicket)
                    {
                        // A retired ticket must never suspend another registration's clock.
                        Views.RemoveAt(i);
                        continue;
                    }
                    // A view is given up after three failures in a row; below that the error is
                    // logged and the entry retried on the next tick.
                    if (++view._animationFailures >= 3)
                    {
                        view._clockRegistered = false;
                        Views.RemoveAt(i);
                        DiagnosticLog.Write("media",
                            "GIF animation suspended after repeated view errors: "
                            + exception.GetType().Name + ": " + exception.Message);
                    }
                    else DiagnosticLog.Write("media",
                        "GIF animation frame failed; retrying: " + exception.GetType().Name
                        + ": " + exception.Message);
                    continue;
                }
                active = true;
            }
            // Preserve any registration that happens while an exception or callback
            // leaves the active list momentarily empty.
            if (!active && Views.Count == 0 && registrationsBeforeEnumeration == _registrations)
                Timer.Stop();
        }
    }

    /// <summary>
    /// Same weak-reference and stop-when-idle scheme as the animation clock, but for the loading
    /// ring, on a 50 ms timer.
    /// </summary>
    private static class GlobalLoadingClock
    {
        private static readonly List<WeakReference<AnimatedMedia>> Views = new();
        private static readonly DispatcherTimer Timer = new(TimeSpan.FromMilliseconds(50),
            DispatcherPriority.Background, Tick, System.Windows.Application.Current.Dispatcher);
        private static long _registrations;
        static GlobalLoadingClock() => Timer.Stop();
        public static void Register(AnimatedMedia view)
        {
            Views.Add(new WeakReference<AnimatedMedia>(view));
            _registrations++;
            if (!Timer.IsEnabled) Timer.Start();
        }
        private static void Tick(object? sender, EventArgs args)
        {
            bool active = false;
            long registrationsBeforeEnumeration = _registrations;
            for (int i = Views.Count - 1; i >= 0; i--)
            {
                if (!Views[i].TryGetTarget(out var view)) { Views.RemoveAt(i); continue; }
                try
                {
                    if (!view.AdvanceLoading())
                    {
                        Views.RemoveAt(i);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    // Unlike the animation clock, a view is dropped after a single failure. The
                    // flag is reset so the next StartLoadingSpinner registers it again.
                    view._loadingRegistered = false;
                    Views.RemoveAt(i);
                    DiagnosticLog.Write("media",
                        "GIF loading indicator failed for one view: " + exception.GetType().Name
                        + ": " + exception.Message);
                    continue;
                }
                active = true;
            }
            // Preserve any registration that happens while an exception or tick
            // callback leaves the active list momentarily empty.
            if (!active && Views.Count == 0 && registrationsBeforeEnumeration == _registrations)
                Timer.Stop();
        }
    }
}
