using System.IO;
using System.Windows;
using System.Windows.Media.Animation;

namespace BeldeMex;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (!e.Args.Contains("--prepare"))
        {
            base.OnStartup(e);
            // 30 fps animations.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 30 });
            new MainWindow().Show();
            return;
        }

        // --prepare: headless download and install only.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Bail out silently if a game is already running.
        if (Services.GameRunner.IsGameRunning())
        {
            // Exit code 2 marks "game already running", apart from 0 for success and 1 for
            // failure.
            Shutdown(2);
            return;
        }

        // Progress lines for prepare.log ("<text>" and
        // "OK <versionId> -> <src>" or "FAIL <error>").
        Directory.CreateDirectory(Services.Paths.StateDir);
        var logPath = Path.Combine(Services.Paths.StateDir, "prepare.log");
        // AutoFlush keeps each line on disk as written, so the log is readable while the run is in
        // progress or after the process ends abruptly.
        var log = new StreamWriter(logPath) { AutoFlush = true };
        try
        {
            int code;
            try
            {
                using var http = new System.Net.Http.HttpClient();
                http.DefaultRequestHeaders.UserAgent.ParseAdd("VibeMinecraft-Launcher/1.12.1");
                string last = "";
                // Write each progress text only when it changes.
                void Report(Services.Progress p) { if (p.Text != last) { last = p.Text; log.WriteLine(p.Text); } }
                // Progress is reported inline, not posted to a SynchronizationContext.
                var progress = new SyncProgress(Report);
                var sync = new Services.PackSync(http);
                // The fetched config feeds straight into the sync, so a failure in either lands in
                // the same FAIL line.
                var pack = await sync.SyncAsync(
                    await sync.FetchAsync(Services.LauncherConfig.Load()), progress);
                var src = await new Services.GameRunner()
                    .InstallAsync(pack, progress);
                log.WriteLine($"OK {pack.VersionId} -> {src}");
                code = 0;
            }
            catch (Exception ex)
            {
                Services.Log.Error("prepare", ex);
                log.WriteLine("FAIL " + ex);
                code = 1;
            }
            // Shutdown comes before the writer is disposed; the finally block still closes the log
            // afterwards.
            Shutdown(code);
        }
        finally { await log.DisposeAsync(); }
    }

    /// <summary>Reports progress inline under a lock, without a
    /// SynchronizationContext.</summary>
    private sealed class SyncProgress(Action<Services.Progress> report) : IProgress<Services.Progress>
    {
        /// <summary>
        /// Serializes callbacks so the shared "last" text and the log writer are never touched by
        /// two threads at once, since progress can arrive from background work.
        /// </summary>
        public void Report(Services.Progress value) { lock (this) report(value); }
    }
}
