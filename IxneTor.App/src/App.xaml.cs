/*
 * Starts the app in one of several launch modes chosen from command-line arguments. Scan-worker
 * runs and autostart toggles do their one job, set an exit code and shut down. Otherwise the app
 * takes a single-instance controller, loads settings, resolves a WMS mode (asking the user if none
 * is known) and opens MainWindow. That window runs either as a plain window for support or generic
 * runs, or as a tray-resident workstation. OnExit releases the scanner client and the controller.
 */
using System.Windows;
using IxneTor.App.Services;
using IxneTor.App.Windows;

namespace IxneTor.App;

public partial class App : Application
{
    private ControllerInstance? _controller;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Worker runs skip settings, the instance check and all windows. If both flags are given,
        // --scan-worker wins. Any exception from the worker becomes exit code 2.
        if (e.Args.Contains("--scan", StringComparer.Ordinal) || e.Args.Contains("--scan-worker", StringComparer.Ordinal))
        {
            try { Environment.ExitCode = await (e.Args.Contains("--scan-worker") ? UiAutomationScanner.RunPersistentWorkerAsync() : UiAutomationScanner.RunWorkerAsync()); }
            catch { Environment.ExitCode = 2; }
            Shutdown(Environment.ExitCode);
            return;
        }

        string executable = Environment.ProcessPath ?? string.Empty;
        // The exit code is 0 only when the preference is saved and Configure returns true. A false
        // result, or any exception other than OutOfMemoryException, gives 2.
        if (e.Args.Contains("--disable-autostart") || e.Args.Contains("--enable-autostart"))
        {
            bool enabled = e.Args.Contains("--enable-autostart");
            try
            {
                await SettingsStore.SaveStartupPreferenceAsync(enabled);
                Environment.ExitCode = SignInStartup.Configure(enabled, executable)
                    ? 0 : 2;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            { Environment.ExitCode = 2; }
            Shutdown(Environment.ExitCode);
            return;
        }
        bool background = e.Args.Contains("--background", StringComparer.Ordinal);
        // When a controller is already held, a foreground launch asks the existing instance to
        // activate before exiting, while a background launch exits silently.
        _controller = ControllerInstance.TryAcquire("Local\\Quadador.Viewer.Controller.v1");
        if (_controller is null) { if (!background) await ControllerInstance.ActivateExistingAsync(); Shutdown(); return; }

        var settings = await SettingsStore.LoadAsync();
        WmsMode? savedMode = await SettingsStore.LoadWmsModeAsync();
        // Background launches use only the saved mode, so --generic-uia and --support affect
        // foreground launches only.
        WmsMode? mode = background ? savedMode : ResolveWmsMode(e.Args, savedMode);
        // A background launch needs both a saved mode and StartWithWindows. When StartWithWindows
        // is off, the sign-in registration is also removed so the next sign-in does not relaunch.
        if (background && !CanLaunchInBackground(savedMode, settings.StartWithWindows))
        {
            if (!settings.StartWithWindows) SignInStartup.RemoveOwned(executable);
            Shutdown();
            return;
        }
        DiagnosticLog.Current.Write(DiagnosticEvent.Started);
        if (mode is null)
        {
            // The picker is the only window open at this point, so explicit shutdown keeps its
            // closing from ending the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            WmsPickerWindow picker = new();
            if (picker.ShowDialog() != true || picker.EnteredName is not string name ||
                SettingsStore.WmsModeFromName(name) is not WmsMode selectedMode) { Shutdown(); return; }
            // Only I/O and access failures are caught here; they end the app with exit code 2.
            try { await SettingsStore.SaveWmsNameAsync(name); }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                System.Windows.MessageBox.Show(
                    "The Viewer could not save your WMS name. Check that your Windows account can save application settings, then open the Viewer again.",
                    "OBDAVIO-i Packing Viewer", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(2);
                return;
            }
            mode = selectedMode;
        }
        bool shipHero = mode == WmsMode.ShipHero;

        bool support = !background && e.Args.Contains("--support", StringComparer.Ordinal);
        bool general = !background && e.Args.Contains("--generic-uia", StringComparer.Ordinal);
        bool workstationMode = shipHero && !e.Args.Contains("--support", StringComparer.Ordinal);
        MainWindow main = new(settings, shipHero, shipHero, workstationMode, rememberGeneralWindow: !shipHero && !support && !general);
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Support and generic runs never touch sign-in registration and report success.
        // Short-circuiting skips ApplyPreference entirely.
        bool startupRegistered = support || general || SignInStartup.ApplyPreference(settings.StartWithWindows, executable);
        if (support || general) { main.SetStartupRegistrationResult(startupRegistered); main.Show(); return; }

        // If the tray cannot be created, the app falls back to a visible window and keeps
        // OnMainWindowClose, so closing that window still exits.
        WorkstationTray? tray = null;
        try
        {
            tray = new();
            main.EnableResidentMode(tray);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            tray?.Dispose();
            PerformanceTrace.Write("tray-startup-fault", 0, 0, 0, outcome: exception.GetType().Name);
            main.Show();
            main.SetBackgroundUnavailable();
            return;
        }
        // In resident mode, hiding the window must not end the app. Closing MainWindow calls
        // Shutdown unless a shutdown is already under way.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        main.Closed += (_, _) => { if (!Dispatcher.HasShutdownStarted) Shutdown(); };
        main.SetStartupRegistrationResult(startupRegistered);
        try { await main.StartResidentAsync(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            PerformanceTrace.Write("resident-startup-fault", 0, 0, 0, outcome: exception.GetType().Name);
            main.ShowController();
        }
    }

    /// <summary>
    /// --generic-uia is checked first. For example, args containing both --generic-uia and
    /// --support give WmsMode.General, and args with neither give the saved value, which may be
    /// null.
    /// </summary>
    internal static WmsMode? ResolveWmsMode(string[] args, WmsMode? saved) =>
        args.Contains("--generic-uia", StringComparer.Ordinal) ? WmsMode.General
        : args.Contains("--support", StringComparer.Ordinal) ? WmsMode.ShipHero : saved;

    internal static bool CanLaunchInBackground(WmsMode? mode, bool enabled) =>
        enabled && mode is not null;

    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e)
    {
        (MainWindow as MainWindow)?.PrepareForSystemShutdown();
        base.OnSessionEnding(e);
        // Set after the base call so the session end is never cancelled.
        e.Cancel = false;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the scanner client before the controller, so the next launch can acquire the
        // controller.
        ScannerProcessClient.Shutdown();
        _controller?.Dispose();
        _controller = null;
        base.OnExit(e);
    }
}
