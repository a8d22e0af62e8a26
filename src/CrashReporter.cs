/*
 * Logs each crash as one line: the stage, the exception type, its HRESULT in hex, and at most
 * eight stack frames with source locations removed.
 */
using System.Linq;

namespace FenvaTra;

static class CrashReporter
{
    public static string LogPath => DiagnosticLog.CurrentPath;

    public static void Write(string stage, Exception? exception)
    {
        var compact = exception?.StackTrace?.Split('\n').Take(8).Select(frame => frame.Trim().Split(" in ")[0]) ?? [];
        DiagnosticLog.Write("crash", $"{stage}: {exception?.GetType().Name ?? "Unknown"} hresult={exception?.HResult:X8} {string.Join(" | ", compact)}");
    }
}
