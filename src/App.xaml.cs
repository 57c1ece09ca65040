using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BravoTra.Diagnostics;

namespace SomedayDesk;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the mutex stays referenced for as long as the app runs.
    /// </summary>
    Mutex? single;
    const string ShowSignal = "BravoTra.SomedayDesk.Show";
    const string QuitSignal = "BravoTra.SomedayDesk.Quit";
    Settings? settings;

    public App()
    {
        // --data <folder> points this copy at another data folder: a
        // sandbox for screenshots, or a side profile.
        var argv = Environment.GetCommandLineArgs();
        // A trailing "--data" with no folder after it is ignored. A relative folder resolves
        // against the current directory.
        int di = Array.IndexOf(argv, "--data");
        if (di >= 0 && di + 1 < argv.Length) Settings.DataFolder = Path.GetFullPath(argv[di + 1]);
        // Software rendering: the widgets are text and thin lines.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;

        // Init comes before Start, because Start writes its start line to the log.
        AppLog.Init(Settings.DataFolder);
        CrashReporter.Start("somedaydesk", "SomedayDesk", "wpf");
        CrashReporter.Ask = CrashDialog.Show;
        // settings is null until OnStartup loads it, so a crash before then saves nothing.
        CrashReporter.BeforeClose = () => settings?.Save();
        if (!System.Diagnostics.Debugger.IsAttached)
            DispatcherUnhandledException += (_, e) =>
            {
                // The error is marked handled so WPF doesn't end the process first. Fatal then
                // shows its dialog on the UI thread, and the app exits with code 1.
                e.Handled = true;
                CrashReporter.Fatal(e.Exception, "UI");
                Shutdown(1);
            };
    }

    /// <summary>
    /// Listens for "show yourself" and "quit" from other copies on named events.
    /// Launching the app again (a shortcut, autostart) shows the existing panel
    /// and exits the second copy; quit arrives the same way, which is how a
    /// second copy started with --quit ends a running copy.
    /// </summary>
    void Listen(string name, Action act)
    {
        // With auto-reset, each Set wakes the loop once. The thread is a background thread so it
        // doesn't keep the process alive, and BeginInvoke runs the action on the UI thread.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        new Thread(() =>
        {
            while (signal.WaitOne())
                Dispatcher.BeginInvoke(act);
        }) { IsBackground = true, Name = name }.Start();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // When first is false, another copy created the mutex, and this copy does not own it.
        single = new Mutex(true, "BravoTra.SomedayDesk", out bool first);

        // --quit asks the running copy to close, and does nothing else
        bool quit = e.Args.Contains("--quit");

        if (!first)
        {
            AppLog.Info(quit ? "Asking the running copy to quit."
                             : "Already running: its panel is shown and this copy closes.");
            // If the running copy hasn't created its event yet, nothing is signaled, and this copy
            // still exits.
            if (EventWaitHandle.TryOpenExisting(quit ? QuitSignal : ShowSignal, out var to))
                to.Set();
            Shutdown();
            return;
        }
        if (quit) { Shutdown(); return; }        // nothing was running

        base.OnStartup(e);
        settings = Settings.Load();
        Theme.Use(settings.Appearance, settings.LightColors, settings.DarkColors);
        AppLog.Info($"Board: {settings.Widgets.Count} widgets, {settings.Display}, backdrop {settings.Backdrop}");
        var win = new PanelWindow(settings);
        MainWindow = win;
        win.Show();                              // the panel is the whole app
        // The listeners start only after the window exists, because both actions use it.
        Listen(ShowSignal, () => win.ShowPanel());
        Listen(QuitSignal, () => win.Quit());

        // Reports that didn't go out last time.
        await CrashReporter.SendPendingAsync();

        // --test-crash: prove the pipeline end to end by throwing the
        // same way any unexpected error would (never runs on its own).
        if (CrashReporter.TestCrashRequested)
            Dispatcher.BeginInvoke((Action)CrashReporter.ThrowTestCrash);

        // ---- debug hooks (no UI involved; for testing the error path) ----
        var argv = Environment.GetCommandLineArgs();
        // This tests the background-thread path: the report is saved without a dialog and offered
        // at the next start.
        if (argv.Contains("--test-thread-crash"))
            new Thread(() => throw new InvalidOperationException(
                "Test crash on a background thread, not a real problem.")).Start();
        if (argv.Contains("--test-task-crash"))
        {
            _ = Task.Run(() => throw new InvalidOperationException(
                                   "Test task error, not a real problem."));
            // The delay lets the task fault first. The handler that fires afterwards only logs the
            // error.
            await Task.Delay(500);
            GC.Collect();                        // fires the finalizer
            GC.WaitForPendingFinalizers();
        }
    }
}
