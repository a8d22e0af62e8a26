/*
 * Detects WebP data by its RIFF and WEBP header tags and decodes it through a native library into
 * a frozen BGRA bitmap. Decode first asks the native side for the image size. It then derives a
 * downscaled target, allocates the pixel buffer, and has the native side fill that buffer at the
 * target size.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace FenvaTra;

internal static class PortableWebP
{
    public static bool IsWebP(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WEBP"u8);

    public static BitmapSource Decode(byte[] bytes, int decodeWidth)
    {
        if (Info(bytes, (nuint)bytes.Length, out var width, out var height) == 0) throw new InvalidDataException("Invalid or unsupported WebP image.");
        // The scale never exceeds 1, so images are only ever shrunk to fit decodeWidth; a
        // decodeWidth below 1 is treated as 1.
        var scale = Math.Min(1, (double)Math.Max(1, decodeWidth) / width);
        // Also caps the output at about four million pixels. A 4000 by 4000 image gets scale 0.5
        // and decodes to 2000 by 2000.
        scale = Math.Min(scale, Math.Sqrt(4e6 / ((long)width * height)));
        var destinationWidth = Math.Max(1, (int)(width * scale));
        var destinationHeight = Math.Max(1, (int)(height * scale));
        // Four bytes per Bgra32 pixel; checked arithmetic turns an oversized buffer size into an
        // OverflowException instead of wrapping.
        var stride = checked(destinationWidth * 4);
        var output = new byte[checked(stride * destinationHeight)];
        if (DecodeNative(bytes, (nuint)bytes.Length, output, (nuint)output.Length, destinationWidth, destinationHeight) == 0)
            throw new InvalidDataException("WebP payload failed decoding.");
        var source = BitmapSource.Create(destinationWidth, destinationHeight, 96, 96, PixelFormats.Bgra32, null, output, stride);
        source.Freeze();
        return source;
    }

    [DllImport("CALTATRAWebP.dll", EntryPoint = "caltatra_webp_info", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories)]
    private static extern int Info(byte[] bytes, nuint size, out int width, out int height);

    [DllImport("CALTATRAWebP.dll", EntryPoint = "caltatra_webp_decode", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories)]
    private static extern int DecodeNative(byte[] bytes, nuint size, [Out] byte[] output, nuint outputSize, int width, int height);
}
