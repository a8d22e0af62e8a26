/*
 * Throws ApiException with a user-facing message for a profile picture that is missing, empty,
 * over its size limit or not PNG, JPEG, GIF or WebP.
 */
using System.IO;

namespace FenvaTra;

internal static class ProfileMediaPolicy
{
    /// <summary>
    /// 2,097,152 bytes; GIF and WebP files get the 4,194,304-byte limit instead.
    /// </summary>
    public const long StaticLimit = 2 * 1024 * 1024;
    public const long AnimatedLimit = 4 * 1024 * 1024;

    public static void Validate(FileInfo file)
    {
        if (!file.Exists || file.Length < 1)
            throw new ApiException("The selected profile picture is missing or empty.");
        var animated = file.Extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
                       file.Extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
        var limit = animated ? AnimatedLimit : StaticLimit;
        // Size is checked before the extension, so an oversized unsupported file reports the
        // static size limit instead of the format error.
        if (file.Length > limit)
            throw new ApiException(animated
                ? "Animated profile pictures must be 4 MiB or smaller."
                : "Static profile pictures must be 2 MiB or smaller.");
        if (file.Extension.ToLowerInvariant() is not
            ".png" and not ".jpg" and not ".jpeg" and not ".gif" and not ".webp")
            throw new ApiException("Only PNG, JPEG, GIF, and WebP profile pictures are supported.");
    }
}
