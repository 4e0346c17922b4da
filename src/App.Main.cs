using System.Windows;

namespace AuPropMonFull;

internal static partial class App
{
    [STAThread]
    internal static int Main(string[] args)
    {
        if (args.Contains("--self-test")) return SelfTest.Run();
        // Crashes are logged in every windowed mode, the smoke test included.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            WriteCrash(e.ExceptionObject as Exception ?? new InvalidOperationException(e.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            WriteCrash(e.Exception);
            e.SetObserved();
        };
        return args.Contains("--smoke-test") ? RunSmokeTest() : RunMonitor();
    }

    /// <summary>
    /// Exit codes: 0 the page loaded, 1 WebView2 could not start, 2 its browser process died,
    /// 3 nothing within 60 seconds. The throwaway profile keeps the user's own one untouched.
    /// </summary>
    private static int RunSmokeTest()
    {
        string profile = Path.Combine(AppDataPaths.DataDirectory, "webview2-smoke-" + Environment.ProcessId);
        int exitCode = RunWindow(new DesktopState(), smokeTest: true, profile);
        try
        {
            if (Directory.Exists(profile)) Directory.Delete(profile, recursive: true);
        }
        catch (Exception exception)
        {
            // WebView2 processes may still hold files; StorageMaintenance removes the folder later.
            WriteTrace("The smoke-test WebView2 profile could not be deleted: " + exception.Message);
        }
        return exitCode;
    }

    private static int RunMonitor()
    {
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "MANIFEST.sha256")))
        {
            int integrity = SelfTest.VerifyPackageIntegrity();
            if (integrity != 0)
            {
                System.Windows.MessageBox.Show(
                    $"The installation is damaged (code {integrity}). Please reinstall the program.",
                    "AuPropMon",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return integrity;
            }
        }
        // Cleaning and measuring the data folders may take a while; the window need not wait.
        _ = Task.Run(MaintainStorage);
        DesktopState state = DesktopStateStore.Load();
        if (state.AcceptedRequirementsVersion < DesktopStateValidator.CurrentRequirementsVersion)
        {
            string requirements = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "REQUIREMENTS.txt"));
            MessageBoxResult answer = System.Windows.MessageBox.Show(
                requirements + "\n\nDo you accept these requirements?",
                "AuPropMon",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes) return 0;
            state.AcceptedRequirementsVersion = DesktopStateValidator.CurrentRequirementsVersion;
            DesktopStateStore.Save(state);
        }
        return RunWindow(state, smokeTest: false, Path.Combine(AppDataPaths.DataDirectory, "webview2"));
    }

    private static int RunWindow(DesktopState state, bool smokeTest, string userDataFolder)
    {
        // The window hides to the tray instead of closing, so only the window's own exit path
        // ends the program (and gives the exit code).
        var application = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        application.DispatcherUnhandledException += (_, e) =>
        {
            // One failed handler is logged and the monitor keeps running.
            WriteCrash(e.Exception);
            e.Handled = true;
        };
        var window = new MainWindow(state, smokeTest, userDataFolder);
        application.Startup += (_, _) => window.Start();
        return application.Run();
    }

    private static void MaintainStorage()
    {
        try
        {
            StorageSnapshot snapshot = StorageMaintenance.Run();
            WriteTrace(
                $"Storage: data {StorageSnapshot.MiB(snapshot.DataBytes)}, WebView2 {StorageSnapshot.MiB(snapshot.WebViewBytes)}, " +
                $"cache {StorageSnapshot.MiB(snapshot.CacheBytes)}, logs {StorageSnapshot.MiB(snapshot.LogBytes)}; " +
                $"{snapshot.CorruptBackups} corrupt backups kept; removed {snapshot.RemovedTemporaryFiles} temporary files, " +
                $"{snapshot.RemovedCorruptBackups} old corrupt backups, {snapshot.RemovedSmokeProfiles} smoke-test profiles.");
        }
        catch (Exception exception)
        {
            WriteTrace("Storage maintenance failed: " + exception.Message);
        }
    }
}
