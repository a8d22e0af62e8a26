/*
 * Checks, previews and stages image and audio attachments for the chat composer. Validate accepts
 * only an existing, non-empty file of at most 25 MiB whose extension ContentType maps to a MIME
 * type, and IsAudio reuses that same mapping. EnablePaste hooks a text box's Paste command so
 * clipboard files or bitmaps become attachments: a pasted bitmap is encoded to a uniquely named
 * PNG in the temporary folder, and the callback takes over that file, otherwise DeleteTemporary
 * removes it. CleanupTemporary sweeps leftover pasted PNGs older than a day, and Preview builds a
 * small thumbnail after checking the image's dimensions.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaTra;

static class ChatAttachment
{
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes, kept as a long to compare directly with
    /// FileInfo.Length.
    /// </summary>
    public const long MaximumBytes = 25L * 1024 * 1024;
    /// <summary>
    /// Dialog filter in "label|patterns" pairs: a combined entry first, then images only, then
    /// audio only; the extensions are exactly the ones ContentType accepts.
    /// </summary>
    public const string PickerFilter = "Images and audio|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.oga;*.opus;*.aif;*.aiff|Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|Audio|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.oga;*.opus;*.aif;*.aiff";
    /// <summary>
    /// Pasted images are written here, and DeleteTemporary refuses to delete anything that does not
    /// resolve under this folder.
    /// </summary>
    static readonly string TemporaryDirectory = Path.Combine(LauncherSettings.DataDirectory, "temp", "attachments");

    /// <summary>
    /// Throws for a missing file, a zero-length file, one over MaximumBytes, or an unsupported
    /// extension; the final ContentType call is made only for its exception, and its result is
    /// discarded.
    /// </summary>
    public static void Validate(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < 1) throw new ApiException("The selected attachment is missing or empty.");
        if (info.Length > MaximumBytes) throw new ApiException("Attachments must be 25 MiB or smaller.");
        ContentType(info.Extension);
    }

    /// <summary>
    /// An unsupported extension throws rather than returning false, so callers should pass paths
    /// that already passed Validate.
    /// </summary>
    public static bool IsAudio(string path) => ContentType(Path.GetExtension(path)).StartsWith("audio/", StringComparison.Ordinal);

    /// <summary>
    /// Matching ignores case, so ".PNG" yields image/png; the extension must include its leading
    /// dot as Path.GetExtension returns it, and an empty or unknown extension throws.
    /// </summary>
    public static string ContentType(string extension) => extension.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".wma" => "audio/x-ms-wma",
        ".flac" => "audio/flac",
        ".ogg" or ".oga" => "audio/ogg",
        ".opus" => "audio/opus",
        ".aif" or ".aiff" => "audio/aiff",
        _ => throw new ApiException("Supported attachments are PNG, JPEG, GIF, WebP, WAV, MP3, M4A, AAC, WMA, FLAC, OGG, Opus, and AIFF.")
    };

    /// <summary>
    /// Both handlers share busy and closed through the closure: busy blocks a second paste while a
    /// PNG is being written, and closed, set when the owner window closes, stops later callbacks
    /// and dialogs. Plain text pastes fall through to the text box unchanged.
    /// </summary>
    public static void EnablePaste(TextBox target, Window owner, Action<string> selected)
    {
        var busy = false;
        var closed = false;
        owner.Closed += (_, _) => closed = true;
        CommandManager.AddPreviewCanExecuteHandler(target, (_, e) =>
        {
            // Other commands, a closed window or a read-only box leave CanExecute untouched so
            // default handling applies.
            if (e.Command != ApplicationCommands.Paste || closed || target.IsReadOnly) return;
            try
            {
                // The command is claimed only when the clipboard holds an image or file list; if
                // clipboard access throws ExternalException, the event is left for the ordinary
                // text paste.
                if (!Clipboard.ContainsImage() && !Clipboard.ContainsFileDropList()) return;
                // While a paste is still being written, Paste reports as disabled instead of
                // queueing a second write.
                e.CanExecute = !busy;
                e.Handled = true;
            }
            catch (ExternalException) { }
        });
        CommandManager.AddPreviewExecutedHandler(target, async (sender, e) =>
        {
            if (e.Command != ApplicationCommands.Paste) return;
            // During a pending paste or after close, the command is swallowed so no text paste
            // happens either.
            if (busy || closed || target.IsReadOnly)
            {
                e.Handled = true;
                return;
            }
            string temporary = null;
            try
            {
                // Without file or image data the event stays unhandled and the text box performs
                // an ordinary text paste.
                if (!Clipboard.ContainsFileDropList() && !Clipboard.ContainsImage()) return;
                e.Handled = true;
                // A file list wins when both kinds are present; only its first path is used, in
                // place and not copied, so temporary stays null and finally deletes nothing.
                if (Clipboard.ContainsFileDropList())
                {
                    var path = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault();
                    if (path is { })
                    {
                        Validate(path);
                        selected(path);
                    }
                    return;
                }
                var image = Clipboard.GetImage();
                if (image is null) return;
                // The long cast keeps the product from overflowing int: 8,000 × 6,000 = 48,000,000
                // pixels exceeds 40,000,000 and is rejected before encoding.
                if ((long)image.PixelWidth * image.PixelHeight > 40_000_000) throw new ApiException("Clipboard image is too large. Choose an image below 40 megapixels.");
                // Freezing lets the worker thread started by Task.Run read the bitmap while
                // encoding it.
                image.Freeze();
                busy = true;
                // The "N" GUID gives 32 hex digits so names do not collide, and the "pasted-*.png"
                // shape is what CleanupTemporary searches for. Assigning temporary before the
                // write lets finally delete a partial file if encoding fails.
                temporary = Path.Combine(TemporaryDirectory, $"pasted-{Guid.NewGuid():N}.png");
                var destination = temporary;
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(TemporaryDirectory);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    // CreateNew throws rather than overwrite an existing file.
                    using var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    encoder.Save(stream);
                });
                // Re-checks the written PNG against the 25 MiB limit; an oversized result throws
                // and is deleted in finally.
                Validate(temporary);
                // Clearing temporary hands the file to the callback so finally keeps it; if the
                // window closed during the await, the file stays in temporary and is deleted.
                if (!closed)
                {
                    selected(temporary);
                    temporary = null;
                }
                return;
            }
            catch (Exception failure)
            {
                // Any failure, including validation errors, becomes a warning dialog over the
                // owner unless that window has closed.
                if (!closed) AppDialog.Show(owner, failure.Message, "Attach media", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                // Runs on every exit path, so busy is always reset and any unclaimed PNG removed.
                busy = false;
                DeleteTemporary(temporary);
            }
        });
    }

    /// <summary>
    /// Null or blank paths and all IO errors are ignored. A path resolving inside the temporary
    /// folder, compared without case, is deleted, while a file the user picked elsewhere is left
    /// alone.
    /// </summary>
    public static void DeleteTemporary(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The trailing separator stops a sibling folder such as "attachments2" from matching
            // the prefix.
            var root = Path.GetFullPath(TemporaryDirectory) + Path.DirectorySeparatorChar;
            var candidate = Path.GetFullPath(path);
            if (candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) File.Delete(candidate);
        }
        catch { }
    }

    /// <summary>
    /// Deletes pasted PNGs last written more than 24 hours before now in UTC; each failed delete is
    /// skipped so one locked file does not stop the rest.
    /// </summary>
    public static void CleanupTemporary()
    {
        try
        {
            if (!Directory.Exists(TemporaryDirectory)) return;
            var cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (var path in Directory.EnumerateFiles(TemporaryDirectory, "pasted-*.png").Where(path => File.GetLastWriteTimeUtc(path) < cutoff))
                try { File.Delete(path); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Opens the file twice: a decoder with DelayCreation first checks the first frame for zero
    /// size or more than 40,000,000 pixels and throws InvalidDataException, then a second stream
    /// decodes the thumbnail.
    /// </summary>
    public static ImageSource Preview(string path)
    {
        using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var decoder = BitmapDecoder.Create(probe, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            if (decoder.Frames.Count == 0
                || decoder.Frames[0].PixelWidth < 1
                || decoder.Frames[0].PixelHeight < 1
                || (long)decoder.Frames[0].PixelWidth * decoder.Frames[0].PixelHeight > 40_000_000)
                throw new InvalidDataException("Attachment image dimensions exceed the safe decoder limit.");
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image stays usable after the using
        // disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so the height scales to keep the aspect ratio; 104 is twice the
        // 52-pixel preview slot.
        image.DecodePixelWidth = 104;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing lets the image, built on a Task.Run thread, be assigned on the UI thread.
        image.Freeze();
        return image;
    }
}
