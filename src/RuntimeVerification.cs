/*
 * Runs a one-shot self-check of the packaged launcher and returns 0 on pass or 1 on fail. It
 * points LauncherSettings.TestDataDirectory at a new folder for this run under local app data. It
 * then seeds an avatar cache there with generated PNG and GIF images and an embedded WebP, and
 * binds each one through AnimatedMedia. Next it decodes the packaged ICO and checks the shell
 * identity of a throwaway window. Results go into one dictionary that the finally block serializes
 * to a timestamped JSON file beside the data folder, then the folder is deleted and the setting
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaTra;

/// <summary>
/// Isolated packaged-runtime probe. Does not test a real user's media URLs,
/// game launch, UAC or taskbar grouping. No configuration, account token or
/// handshake is read.
/// </summary>
internal static class RuntimeVerification
{
    public static int Run()
    {
        string root = Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData),
            "MechCommander Online", "diagnostics");
        Directory.CreateDirectory(root);
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own data
        // folder; the folder is created inside the try, so a failure to create it is still
        // reported.
        string data = Path.Combine(root, "runtime-" + Guid.NewGuid().ToString("N"));
        // Set before the try and reset to null in the finally, so the override is undone even when
        // a check throws.
        LauncherSettings.TestDataDirectory = data;
        Dictionary<string, object?> report = new()
        {
            ["version"] = AppInfo.DisplayVersion,
            ["exe"] = Environment.ProcessPath,
            ["exe_sha256"] = FileHash(Environment.ProcessPath),
            ["base_directory"] = System.AppContext.BaseDirectory,
            ["current_directory"] = System.Environment.CurrentDirectory,
            ["os"] = Environment.OSVersion.VersionString,
            ["x86_process"] = !Environment.Is64BitProcess,
            ["elevated"] = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator),
            ["data_directory"] = data,
            ["note"] = "Isolated packaged-runtime probe. Does not test a real user's media URLs, game launch, UAC or taskbar grouping. No configuration, account token or handshake is read."
        };
        // Becomes true only after every check in the try succeeds; any exception leaves it false.
        bool passed = false;
        try
        {
            Directory.CreateDirectory(data);
            // FileHash returns null instead of throwing when a DLL is absent, so a missing library
            // appears as a null hash rather than as a failure.
            report["webp_decoder_sha256"] = FileHash(Path.Combine(
                System.AppContext.BaseDirectory, "CALTATRAWebP.dll"));
            report["transport_sha256"] = FileHash(Path.Combine(
                System.AppContext.BaseDirectory, "CALTATRATransport.dll"));
            // 32 × 32 pixels × 4 bytes of Bgra32 is 4096 bytes, all 255, giving an opaque white
            // image; the stride is 32 × 4 = 128 bytes per row.
            byte[] bgra = Enumerable.Repeat((byte)255, 32 * 32 * 4).ToArray();
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(BitmapSource.Create(32, 32, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, bgra, 32 * 4)));
            using MemoryStream pngStream = new();
            png.Save(pngStream);
            var gif = new GifBitmapEncoder();
            gif.Frames.Add(BitmapFrame.Create(BitmapSource.Create(32, 32, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, bgra, 32 * 4)));
            // The second frame uses a zeroed buffer, so the GIF has two frames that differ from
            // each other.
            gif.Frames.Add(BitmapFrame.Create(BitmapSource.Create(32, 32, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null,
                new byte[32 * 32 * 4], 32 * 4)));
            using MemoryStream gifStream = new();
            gif.Save(gifStream);
            // Decode is the requested decode pixel width; the banner entry reuses the GIF bytes at
            // 512 instead of 160.
            var media = new (string Kind, byte[] File, int Decode)[]
            {
                ("png", pngStream.ToArray(), 160),
                ("webp", Convert.FromBase64String(
                    "UklGRjgAAABXRUJQVlA4ICwAAACQAQCdASoIAAgAAUAmJaACdLoAA5gA/u921/6tD/1aH/q0P3PvxQCkcB4AAA=="), 160),
                ("gif", gifStream.ToArray(), 160),
                ("banner", gifStream.ToArray(), 512)
            };
            List<object?> cachedMedia = new();
            foreach (var item in media)
            {
                // The file name repeats the kind's first letter 48 times, so "png" gives 48 'p'
                // characters; the banner uses a banner- prefix and a .gif extension.
                Uri source = new($"https://media.example/media/{(item.Kind == "banner" ? "banner-" : "avatar-")}{new string(item.Kind[0], 48)}.{(item.Kind == "banner" ? "gif" : item.Kind)}");
                string directory = Path.Combine(data, "cache", "avatars");
                Directory.CreateDirectory(directory);
                // The key is the lowercase hex SHA-256 of the absolute URI, 64 characters, and the
                // bytes are written as key.bin before any bind is attempted.
                string key = Convert.ToHexString(SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(source.AbsoluteUri))).ToLowerInvariant();
                File.WriteAllBytes(Path.Combine(directory, key + ".bin"), item.File);
                Stopwatch bindTimer = Stopwatch.StartNew();
                // Blocks synchronously on the warm-up and records its time as first_bind_ms; the
                // restart then times the second bind on its own.
                AnimatedMedia.WarmAsync(source.AbsoluteUri, item.Decode).GetAwaiter().GetResult();
                long firstBindMilliseconds = bindTimer.ElapsedMilliseconds;
                bindTimer.Restart();
                AnimatedMedia presentation = new()
                {
                    DecodePixelWidth = item.Decode,
                    SourceUrl = source.AbsoluteUri,
                };
                BitmapSource? bitmap = presentation.Source as BitmapSource;
                // A null Source, a non-bitmap Source or an unfrozen bitmap aborts the whole run,
                // with the media kind in the message.
                if (bitmap == null || !bitmap.IsFrozen) throw new InvalidDataException(item.Kind + " did not bind from the encoded cache.");
                cachedMedia.Add(new
                {
                    type = item.Kind,
                    first_bind_ms = firstBindMilliseconds,
                    bind_ms = bindTimer.ElapsedMilliseconds,
                    pixel_width = bitmap.PixelWidth,
                    pixel_height = bitmap.PixelHeight,
                });
            }
            report["cached_media"] = cachedMedia;
            System.Windows.Resources.StreamResourceInfo? icon = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/FenvaTra;component/Assets/mech_commander_gold.ico"));
            // A null stream is treated as a failed check rather than skipped.
            if (icon == null) throw new InvalidDataException("Packaged ICO missing.");
            var decoder = new IconBitmapDecoder(icon.Stream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            // Distinct collapses frames of equal size, so each size appears once in the report.
            report["ico_dimensions"] = decoder.Frames.Select(frame =>
                $"{frame.PixelWidth}x{frame.PixelHeight}").Distinct().ToArray();
            // With OnLoad caching the decoder has already read the image, so the stream can be
            // released here.
            icon.Stream.Dispose();
            var probeWindow = new Window
            {
                ShowInTaskbar = true,
                Icon = BitmapFrame.Create(new Uri(
                    "pack://application:,,,/FenvaTra;component/Assets/mech_commander_gold.ico"))
            };
            // Attach with true, then Inspect reads back the app ID and whether large and small
            // icons are set; the window is closed before the comparison, so it is closed on the
            // failure path too.
            ShellIdentity.Attach(probeWindow, true);
            var shell = ShellIdentity.Inspect(probeWindow);
            report["window_app_id"] = shell.AppId;
            report["native_large_icon"] = shell.BigIcon;
            report["native_small_icon"] = shell.SmallIcon;
            probeWindow.Close();
            if (shell.AppId != "MechCommanderOnline.Launcher" ||
                !shell.BigIcon || !shell.SmallIcon)
                throw new InvalidDataException("Native window shell identity was incomplete.");
            passed = true;
        }
        catch (System.Exception ex)
        {
            // The error and hresult keys are only added on failure; the HRESULT is printed as
            // eight uppercase hex digits.
            report["error"] = ex.GetType().Name + ": " + ex.Message;
            report["hresult"] = $"0x{ex.HResult:X8}";
        }
        finally
        {
            report["passed"] = passed;
            // The name combines UTC time to the second with the process ID, so separate processes
            // writing in the same second get distinct files.
            string path = Path.Combine(root,
                "runtime-" + System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
                System.Environment.ProcessId + ".json");
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(report,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            DiagnosticLog.Write("runtime-verification", (passed ? "PASS" : "FAIL") + " report=" + path);
            // The recursive delete runs after the report is written, so the JSON in root is kept.
            if (Directory.Exists(data)) Directory.Delete(data, true);
            LauncherSettings.TestDataDirectory = null;
        }
        // The exit code is 0 on pass and 1 on any failure.
        return passed ? 0 : 1;
    }
    /// <summary>
    /// Returns null for a null or missing path; otherwise reads the whole file into memory and
    /// returns its lowercase hex SHA-256.
    /// </summary>
    private static string? FileHash(string? path)
    {
        return path != null && File.Exists(path)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant()
            : null;
    }
}
