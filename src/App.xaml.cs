/*
 * Routes each launch to one of four paths: a runtime verification run, installer completion, game
 * registration, or the normal interactive start. The normal start takes a session-wide named
 * mutex, so a second interactive launch calls ShellIdentity.ActivateExistingInstance and exits. It
 * then loads the settings once and passes them to the main window and to the desktop shortcut
 * step, and starts cleanup work a few seconds after the window reports InitialUiReady. Exceptions
 * from the dispatcher, the AppDomain and unobserved tasks all go to CrashReporter, and OnExit
 * releases the mutex only when this process owns it.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra;

public partial class App : Application
{
    private Mutex? _instanceMutex;
    private bool _ownsInstanceMutex;
    /// <summary>
    /// Set to true in the shown code only by the --verify-runtime path, which IsTestHarness then
    /// reports; when it is already set, OnStartup stops right after base.OnStartup.
    /// </summary>
    private static bool SkipBootstrapForTests;
    internal static bool IsTestHarness => SkipBootstrapForTests;
    /// <summary>
    /// True when any argument equals --offline, ignoring case; it is assigned only on the
    /// interactive path, so it stays false in every other launch mode.
    /// </summary>
    public static bool IsOffline { get; private set; }

    public App()
    {
        ChatScroll.EnableBrowserAutoScroll();
        DispatcherUnhandledException += (_, args) =>
        {
            CrashReporter.Write("Dispatcher", args.Exception);
            AppDialog.Show(
                $"{AppInfo.ProductName} could not continue.\n\n{args.Exception.Message}\n\nA diagnostic log was saved to:\n{CrashReporter.LogPath}",
                AppInfo.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled stops WPF's default crash termination; Shutdown(1)
            // then still ends the app, with exit code 1.
            args.Handled = true;
            Shutdown(1);
        };
        // Exceptions that reach the AppDomain are only logged here, with no dialog and no shutdown
        // call.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            CrashReporter.Write("AppDomain", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashReporter.Write("Task", args.Exception);
            // Marking the exception observed keeps it from escalating under the task scheduler's
            // unobserved-exception policy.
            args.SetObserved();
        };
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            if (SkipBootstrapForTests) return;
            // Matches only when --verify-runtime is the sole argument; OnExplicitShutdown means no
            // window closing can end the run early, and the exit code comes from
            // RuntimeVerification.Run.
            if (e.Args.Length == 1 && e.Args[0].Equals("--verify-runtime", StringComparison.OrdinalIgnoreCase))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                SkipBootstrapForTests = true;
                Shutdown(RuntimeVerification.Run());
                return;
            }
            SetCurrentProcessExplicitAppUserModelID(ShellIdentity.AppId);
            // Runs before the mutex check, so it works even while another instance is open; it
            // returns true only when it has already called Shutdown.
            if (TryHandleInstallerCompletion(e.Args)) return;
            // The exit code is collapsed to 0 or 1; for example, a status of 5 shows the error
            // dialog and exits with 1.
            if (e.Args.Length == 2 && e.Args[0].Equals("--register-game", StringComparison.OrdinalIgnoreCase))
            {
                var (status, message) = NativeTransport.RegisterGame(e.Args[1]);
                if (status != 0)
                    AppDialog.Show(message, $"{AppInfo.ProductName} registration", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(status == 0 ? 0 : 1);
                return;
            }
            // The "Local\" prefix scopes the mutex to the current session, and WaitOne(0) tries to
            // take it without waiting.
            _instanceMutex = new(false, @"Local\FenvaTra.SingleInstance.v3");
            try { _ownsInstanceMutex = _instanceMutex.WaitOne(0, false); }
            catch (AbandonedMutexException) { _ownsInstanceMutex = true; }
            if (!_ownsInstanceMutex)
            {
                ShellIdentity.ActivateExistingInstance();
                _instanceMutex.Dispose();
                _instanceMutex = null;
                // Environment.Exit ends the process at once, without running OnExit, which is why
                // the mutex is disposed just above.
                Environment.Exit(0);
                return;
            }
            IsOffline = e.Args.Any(arg => arg.Equals("--offline", StringComparison.OrdinalIgnoreCase));
            var settings = LauncherSettings.Load();
            CacheMaintenance.MigrateOldMediaCache(settings);
            AnimatedMedia.TraceLifecycle("settings-and-migration-ready");
            // Fire-and-forget: if a warm-up fails, the faulted task goes unobserved and ends up in
            // the Task handler registered in the constructor.
            _ = Task.WhenAll(
                AnimatedMedia.WarmAsync(ProfileAssetUrl.Normalize(settings.ProfilePictureUrl), 160),
                AnimatedMedia.WarmAsync(ProfileAssetUrl.Normalize(settings.ProfileBannerUrl), 512));
            DiagnosticLog.Write("startup", "Launcher " + AppInfo.DisplayVersion + " started.");
            var mainWindow = new MainWindow(settings);
            // Runs on the thread pool nine seconds after the UI is ready, so this cleanup stays
            // off the startup path.
            mainWindow.InitialUiReady += () => _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(9));
                CustomEmojiCatalog.WarmUp();
                EmojiPicker.WarmUpAsync();
                UpdateService.CleanupOldDownloads();
                ChatAttachment.CleanupTemporary();
                CacheMaintenance.TrimToLimits();
            });
            MainWindow = mainWindow;
            mainWindow.Show();
            // ContextIdle priority lets the shortcut update run after the pending layout, render
            // and input work.
            _ = Dispatcher.BeginInvoke(() => DesktopShortcutService.Apply(settings.CreateDesktopShortcut), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        catch (Exception ex)
        {
            CrashReporter.Write("Startup", ex);
            AppDialog.Show(
                $"{AppInfo.ProductName} could not start.\n\n{ex.Message}\n\nA diagnostic log was saved to:\n{CrashReporter.LogPath}",
                AppInfo.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Handles "--installer-complete &lt;shortcut&gt; &lt;launch&gt;". For
    /// ["--installer-complete","1","0"] it saves shortcut=true, recreates the shortcut, shuts down
    /// and returns true. For "0","1" it removes the shortcut and returns false, so normal startup
    /// continues.
    /// </summary>
    private bool TryHandleInstallerCompletion(string[] args)
    {
        if (args.Length != 3 || !args[0].Equals("--installer-complete", StringComparison.OrdinalIgnoreCase))
            return false;
        var settings = LauncherSettings.Load();
        settings.CreateDesktopShortcut = args[1].Equals("1", StringComparison.OrdinalIgnoreCase);
        settings.Save();
        DesktopShortcutService.Apply(settings.CreateDesktopShortcut, force: true);
        if (!args[2].Equals("1", StringComparison.OrdinalIgnoreCase))
        {
            Shutdown();
            return true;
        }
        return false;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AudioPlaybackService.Instance.Shutdown();
        SoundService.Shutdown();
        if (_instanceMutex is not null)
        {
            if (_ownsInstanceMutex)
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; the exception is swallowed so that shutdown finishes.
                try { _instanceMutex.ReleaseMutex(); } catch (ApplicationException) { }
            }
            _instanceMutex.Dispose();
            _instanceMutex = null;
            _ownsInstanceMutex = false;
        }
        base.OnExit(e);
    }
}

static class DesktopShortcutService
{
    static readonly string ShortcutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        $"{AppInfo.ProductName}.lnk");

    /// <summary>
    /// Deletes the desktop .lnk when the option is disabled. Otherwise it writes the .lnk through
    /// the shell link COM object and its IPersistFile interface, overwriting any existing file. Any
    /// failure is only logged and never reaches the caller.
    /// </summary>
    public static void Apply(bool enabled, bool force = false)
    {
        try
        {
            if (!enabled)
            {
                if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
                return;
            }
            // Environment.ProcessPath can be null; in that case the executable is assumed to sit
            // in the application's base directory.
            var executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FenvaTra.exe");
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(executable);
            link.SetWorkingDirectory(AppContext.BaseDirectory);
            link.SetDescription(AppInfo.ProductName);
            link.SetIconLocation(executable, 0);
            ShellIdentity.SetShortcutIdentity(link);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(ShortcutPath, true);
        }
        catch (Exception ex) { CrashReporter.Write("DesktopShortcut", ex); }
    }
}
