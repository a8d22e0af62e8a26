/*
 * Checks that the configured game can be used for hosting or joining, and returns true only when
 * native game registration reports success. It validates the game path, probes the transport DLL
 * for DirectPlay, then asks the DLL to register the game. A result of -3 alone leads to an offer
 * to rerun this launcher elevated with --register-game and the path. If that process exits with
 * code 0, registration is tried once more to confirm. Every failure shows a dialog and returns
 * false, except cancellation through the token, which returns false silently.
 */
using System.Diagnostics;
using System.Windows;

namespace FenvaTra;

public static class GamePrerequisites
{
    public static async Task<bool> EnsureAsync(Window? owner, LauncherSettings settings, CancellationToken token = default)
    {
        if (!settings.IsGamePathValid()) return false;
        bool directPlayAvailable;
        // This is the first call into the transport DLL here, so a missing or mismatched DLL
        // surfaces as one of these load exceptions rather than as a false result.
        try { directPlayAvailable = NativeTransport.DirectPlayAvailable; }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            AppDialog.Show(owner, "CALTATRATransport.dll is missing or incompatible. Repair MechCommander Online using the current installer, then try again.", "Launcher installation incomplete", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        if (!directPlayAvailable)
        {
            AppDialog.Show(owner, "Windows Legacy DirectPlay is not enabled. Open Windows Features, enable Legacy Components > DirectPlay, restart the launcher, and try again.", "DirectPlay required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var setup = NativeTransport.RegisterGame(settings.GamePath!);
        if (setup.Result == 0) return true;
        // Any nonzero result other than -3 is final and its native message is shown; only -3
        // continues to the elevation offer.
        if (setup.Result != -3) { AppDialog.Show(owner, setup.Message, "Game setup failed", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
        if (AppDialog.Show(owner, "CALTATRA needs administrator approval once to register the selected game and the launcher’s DirectPlay provider. Continue?", "Finish game setup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
        try
        {
            var launcher = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(launcher)) throw new InvalidOperationException("The installed launcher executable could not be located.");
            var startInfo = new ProcessStartInfo(launcher) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            startInfo.ArgumentList.Add("--register-game");
            startInfo.ArgumentList.Add(settings.GamePath!);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Administrator setup could not be started.");
            // Cancelling the token ends only this wait, raising OperationCanceledException, which
            // the catch below turns into a silent false; the elevated process is not stopped.
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0) { AppDialog.Show(owner, "Administrator setup did not complete. Please approve the Windows prompt and try again.", "Game setup incomplete", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
            // Success is decided by repeating the registration here, not by the elevated process's
            // exit code alone.
            var revalidated = NativeTransport.RegisterGame(settings.GamePath!);
            if (revalidated.Result == 0) return true;
            AppDialog.Show(owner, revalidated.Message, "Game setup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 from the shell launch is treated as the user declining the Windows
            // approval prompt.
            AppDialog.Show(owner, "Administrator approval was cancelled. Hosting and joining are unchanged; try again when you are ready.", "Game setup cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            AppDialog.Show(owner, ex.Message, "Game setup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
