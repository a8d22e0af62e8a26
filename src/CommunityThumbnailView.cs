/*
 * Loads a remote preview image into a fixed 116 by 70 frame, once, when the control first loads,
 * and shows a status text instead if that fails. LoadAsync is the shared entry point: under one
 * lock it gives concurrent callers for the same absolute URI one in-flight task, and it replays a
 * recent failure for a while. ReadAsync prefers bytes from ThumbnailCache, otherwise downloads
 * with a size cap, then decodes and stores the raw bytes. Decode checks format and dimensions and
 * returns a small frozen bitmap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaTra;

// Accepts an already approved URL and renders it in a fixed-size frame.
sealed class CommunityThumbnailView : Grid
{
    const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Redirects are not followed, so a 3xx response fails IsSuccessStatusCode in ReadAsync and
    /// ends as "Preview unavailable".
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Both dictionaries are keyed by AbsoluteUri and are only read or changed while holding Gate.
    /// </summary>
    static readonly Dictionary<string, Task<BitmapSource>> Pending = new(StringComparer.Ordinal);
    static readonly Dictionary<string, (DateTime Expires, Exception Error)> Failed = new(StringComparer.Ordinal);
    static readonly object Gate = new();
    readonly Uri? _url;
    readonly Image _image;
    readonly TextBlock _label;
    /// <summary>
    /// Loaded can fire again when the control is re-attached to the tree; this flag keeps the load
    /// to one run.
    /// </summary>
    bool _started;

    internal CommunityThumbnailView(Uri approvedUrl)
    {
        _image = new Image { Stretch = Stretch.UniformToFill };
        _label = new TextBlock
        {
            Text = "Loading preview…", Foreground = Brushes.LightGray, FontSize = 13,
            TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6), TextAlignment = TextAlignment.Center
        };
        _url = approvedUrl;
        Width = 116; Height = 70; ClipToBounds = true;
        Children.Add(_image);
        Children.Add(_label);
        if (_url is null) _label.Text = "No preview";
        Loaded += async (_, _) =>
        {
            if (_started || _url is null) return;
            _started = true;
            try { _image.Source = await LoadAsync(_url); _label.Visibility = Visibility.Collapsed; }
            catch (Exception ex)
            {
                // A 404 or 410 shows "Preview missing"; the size, format and dimension checks
                // throw InvalidDataException and show "Invalid preview"; anything else, timeouts
                // included, shows "Preview unavailable".
                _label.Text = ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone } ? "Preview missing"
                    : ex is InvalidDataException or NotSupportedException ? "Invalid preview" : "Preview unavailable";
                ToolTip = _label.Text + " — verify the catalogue URL and uploaded filename (including case).";
            }
        };
    }

    internal static Task<BitmapSource> LoadAsync(Uri approvedUrl)
    {
        lock (Gate)
        {
            if (Pending.TryGetValue(approvedUrl.AbsoluteUri, out var pending)) return pending;

            // A recorded failure is returned again until it expires, with no network call.
            if (Failed.TryGetValue(approvedUrl.AbsoluteUri, out var failed) && failed.Expires > DateTime.UtcNow)
                return Task.FromException<BitmapSource>(failed.Error);

            var task = ReadAsync(approvedUrl);
            Pending[approvedUrl.AbsoluteUri] = task;
            _ = task.ContinueWith(completed =>
            {
                lock (Gate)
                {
                    // Removes the entry only if it is still this task, so a newer task under the
                    // same key is kept.
                    if (Pending.TryGetValue(approvedUrl.AbsoluteUri, out var current) && ReferenceEquals(current, completed))
                        Pending.Remove(approvedUrl.AbsoluteUri);
                    // A faulted task records its base exception; a successful one clears any
                    // earlier failure for the URI.
                    if (completed.IsFaulted)
                    {
                        var error = completed.Exception!.GetBaseException();
                        // At 128 records, the one expiring soonest is evicted first.
                        if (Failed.Count >= 128) Failed.Remove(Failed.MinBy(p => p.Value.Expires).Key);
                        // Missing files and invalid data are kept 300 seconds; other errors only
                        // 30, so transient outages are retried sooner.
                        bool permanent = error is InvalidDataException || error is HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone };
                        Failed[approvedUrl.AbsoluteUri] = (DateTime.UtcNow.AddSeconds(permanent ? 300 : 30), error);
                    }
                    else Failed.Remove(approvedUrl.AbsoluteUri);
                }
            }, TaskScheduler.Default);
            return task;
        }
    }

    static async Task<BitmapSource> ReadAsync(Uri url)
    {
        var bytes = await ThumbnailCache.GetAsync(url);
        if (bytes is not null) return Decode(bytes);

        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Preview request returned {(int)response.StatusCode}.", null, response.StatusCode);
        // The declared length may be absent, so the read loop enforces the same cap.
        if (response.Content.Headers.ContentLength > MaximumBytes) throw new InvalidDataException("Preview exceeds the 4 MB limit.");
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int count;
        // Client.Timeout ends with the headers; a body that stops arriving is cancelled here, as that timeout is.
        using var stalled = new CancellationTokenSource(Client.Timeout);
        while ((count = await stream.ReadAsync(chunk, stalled.Token)) > 0)
        {
            // Each chunk restarts the timer, so only a gap between reads longer than
            // Client.Timeout cancels.
            stalled.CancelAfter(Client.Timeout);
            // Subtracting instead of adding keeps the check from overflowing; e.g. with 4,190,000
            // bytes buffered, an 8192-byte chunk passes 4,194,304 and throws before it is written.
            if (buffer.Length > MaximumBytes - count) throw new InvalidDataException("Preview exceeds the 4 MB limit.");
            buffer.Write(chunk, 0, count);
        }
        bytes = buffer.ToArray();
        // Decoding before storing keeps undecodable bytes out of ThumbnailCache.
        var decoded = Decode(bytes);
        await ThumbnailCache.StoreAsync(url, bytes);
        return decoded;
    }

    internal static BitmapSource Decode(byte[] bytes)
    {
        bool png = bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        bool jpeg = bytes.AsSpan().StartsWith(new byte[] { 255, 216, 255 });
        if (!png && !jpeg) throw new InvalidDataException("Preview is not PNG or JPEG.");

        using var memory = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        // The pixel product is taken as long so that large dimensions cannot overflow int before
        // the 40 million limit is checked.
        if (decoder.Frames.Count != 1 || (long)decoder.Frames[0].PixelWidth * decoder.Frames[0].PixelHeight > 40_000_000L)
            throw new InvalidDataException("Preview dimensions exceed the safe limit.");
        // A second stream is used because the BitmapImage below decodes again from the start.
        using var scaleMemory = new MemoryStream(bytes, writable: false);
        int pixelWidth = decoder.Frames[0].PixelWidth;
        int pixelHeight = decoder.Frames[0].PixelHeight;
        // Caps width at 160 pixels and total pixels at 4 million, never upscaling; e.g. 1920 by
        // 1080 gives min(0.083, 1.389) = 0.083, decoded as 160 by 90.
        double scale = Math.Min(1d, 160d / pixelWidth);
        scale = Math.Min(scale, Math.Sqrt(4_000_000d / ((long)pixelWidth * pixelHeight)));
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = Math.Max(1, (int)(pixelWidth * scale));
        image.DecodePixelHeight = Math.Max(1, (int)(pixelHeight * scale));
        image.StreamSource = scaleMemory;
        image.EndInit();
        // Bytes per row, rounded up from bits; e.g. width 160 at 32 bits per pixel gives (5120 +
        // 7) / 8 = 640.
        int stride = checked(image.PixelWidth * image.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[checked(stride * image.PixelHeight)];
        image.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(image.PixelWidth, image.PixelHeight, image.DpiX, image.DpiY, image.Format, image.Palette, pixels, stride);
        // Freezing lets the bitmap, decoded on a pool thread after ConfigureAwait(false), be
        // assigned on the UI thread.
        result.Freeze();
        return result;
    }
}
