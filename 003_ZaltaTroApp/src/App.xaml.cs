using System;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.App.Localization;
using ZaltaTro.App.Theming;
using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Backup;
using ZaltaTro.Core.Diagnostics;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.SingleInstance;
using ZaltaTro.Core.Storage;
using ZaltaTro.Core.Sync;
using ZaltaTro.Core.Updates;

namespace ZaltaTro.App
{
    /// <summary>
    /// Interaction logic for App.xaml.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private const string GoogleClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

        /// <summary>
        /// Prior failed-start count observed on this launch (see
        /// VelopackLaunchClassifier/LaunchHealthTracker): 0 for a normal
        /// start, >=1 for a launch that is recovering from one or more earlier
        /// attempts that did not reach a healthy running state. Drives the
        /// best-effort "FenvoRix Companion recovered" log entry once the shell
        /// is actually running.
        /// </summary>
        private static int _launchAttemptCountBeforeThisRun;

        /// <summary>Shared per-process enforcement of machine server config.</summary>
        public static MachineServerConfigPublisher MachineServerPublisher { get; private set; } = null!;

        /// <summary>
        /// Points the process-wide flow direction at the active locale -- the
        /// companion's own chrome renders mirrored when the active locale is a
        /// right-to-left script. Written into <c>Application.Resources</c> so
        /// windows that bind <c>FlowDirection</c> through a
        /// <c>DynamicResource</c> pick it up -- windows that do not are
        /// handled by <see cref="OnAnyWindowLoaded"/> instead.
        /// </summary>
        internal static void ApplyFlowDirection(string locale)
        {
            if (Current == null)
            {
                return;
            }
            Current.Resources["AppFlowDirection"] = LocaleDirection.IsRightToLeft(locale)
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Class-level <c>Window.Loaded</c> handler: any window whose
        /// <c>FlowDirection</c> or <c>FontFamily</c> was not set explicitly
        /// gets bound to the process-wide <c>AppFlowDirection</c> and
        /// <c>AppFontFamily</c> resources once it is loaded. Windows that
        /// already set these values are skipped (their value source is not
        /// the default).
        /// </summary>
        private static void OnAnyWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Window window)
            {
                return;
            }

            if (DependencyPropertyHelper.GetValueSource(window, FrameworkElement.FlowDirectionProperty).BaseValueSource == BaseValueSource.Default)
            {
                // DynamicResource (not a one-shot assignment) so a later change
                // to the Application-level resource still reaches this
                // already-open window.
                window.SetResourceReference(FrameworkElement.FlowDirectionProperty, "AppFlowDirection");
            }

            if (DependencyPropertyHelper.GetValueSource(window, System.Windows.Controls.Control.FontFamilyProperty).BaseValueSource == BaseValueSource.Default)
            {
                window.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "AppFontFamily");
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Launches made by Velopack's own maintenance hooks are not counted
            // as launch attempts.
            bool isNonLaunchingHookInvocation = VelopackLaunchClassifier
                .IsNonLaunchingHookInvocation(Environment.GetCommandLineArgs());

            LaunchHealthTracker launchHealth = LaunchHealthTracker.CreateDefault();
            // Hook invocations record nothing and count as 0, so maintenance runs never push a
            // user toward rollback. Otherwise the return value is the number of earlier unhealthy
            // launches, e.g. 3 after three starts that never reached RecordLaunchHealthy.
            int priorFailedAttemptsUnhealthy = isNonLaunchingHookInvocation
                ? 0
                : launchHealth.RecordLaunchAttempt();
            _launchAttemptCountBeforeThisRun = priorFailedAttemptsUnhealthy;

            // After three or more consecutive launches that never reached a
            // healthy running state, try a rollback before anything else runs.
            // A rollback that relaunched the application ends this process;
            // otherwise startup continues normally.
            if (!isNonLaunchingHookInvocation && priorFailedAttemptsUnhealthy >= 3)
            {
                RollbackAttemptResult rollbackResult = RollbackCoordinator.TryRollback();
                if (rollbackResult == RollbackAttemptResult.RelaunchStarted)
                {
                    // The relaunched build takes over, so this process must not go on to build the
                    // WPF application.
                    return;
                }

                AppLog.Log.Warn("LaunchHealth", $"reached {priorFailedAttemptsUnhealthy} consecutive failed launches; rollback unavailable ({rollbackResult}) -- starting the same build again");
                // Reset the record so the next launch does not attempt the
                // rollback again.
                launchHealth.RecordLaunchHealthy(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown");
            }

            // FFME's FFmpeg runtime is bundled as runtimes/win-x64/native/ffmpeg;
            // point FFME at that absolute path before anything loads FFmpeg.
            Unosquare.FFME.Library.FFmpegDirectory = System.IO.Path.Combine(
                AppContext.BaseDirectory, "runtimes", "win-x64", "native", "ffmpeg");

            // Velopack's startup handshake: services Velopack's install/update
            // hook arguments before the application starts.
            Velopack.VelopackApp.Build().Run();

            App app = new App();
            // InitializeComponent loads App.xaml's resources; with a hand-written Main it is not
            // called automatically.
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Verifies that every expected bundled FFmpeg DLL is present and that
        /// FFME can load the runtime. A failure is logged and shown once as a
        /// warning dialog; the rest of the application stays usable.
        /// </summary>
        private static void VerifyFfmpegPlaybackRuntimeOrWarn()
        {
            string? failureDetail;
            try
            {
                string runtimeDirectory = Unosquare.FFME.Library.FFmpegDirectory;
                // File names are built from FFmpeg.AutoGen's version map, e.g. "avcodec" with
                // major version N gives "avcodec-N.dll", so the check follows the bindings'
                // expected versions.
                System.Collections.Generic.List<string> missingDlls = new[] { "avutil", "swresample", "swscale", "avcodec", "avformat", "avfilter", "avdevice" }
                    .Select(name => $"{name}-{FFmpeg.AutoGen.ffmpeg.LibraryVersionMap[name]}.dll")
                    .Where(dll => !System.IO.File.Exists(System.IO.Path.Combine(runtimeDirectory, dll)))
                    .ToList();
                // Both conditions are required: a file check alone misses unloadable DLLs, and
                // LoadFFmpeg alone would not name which files are missing.
                if (missingDlls.Count == 0 && Unosquare.FFME.Library.LoadFFmpeg())
                {
                    AppLog.Log.Info("FfmpegSelfCheck", $"FFME FFmpeg runtime OK from '{runtimeDirectory}' (av_version_info: {Unosquare.FFME.Library.FFmpegVersionInfo})");
                    return;
                }

                // With the check passing, missingDlls empty means the load itself failed, which is
                // why the second message names load failure rather than absent files.
                failureDetail = missingDlls.Count > 0
                    ? $"missing from '{runtimeDirectory}': {string.Join(", ", missingDlls)}"
                    : $"all expected DLLs are present in '{runtimeDirectory}' but Library.LoadFFmpeg() returned false (corrupt file, wrong architecture, or a dependency of avutil failed to load)";
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading the version map, takes the same warn
                // path; the self-check never stops startup.
                failureDetail = $"self-check threw {ex.GetType().Name}: {ex.Message}";
            }

            AppLog.Log.Error("FfmpegSelfCheck",
                $"FFME FFmpeg runtime self-check FAILED -- {failureDetail}. Video playback (NVR recordings, clips, synchronized playback) will not work until the bundled FFmpeg runtime is restored; re-installing the application restores it.");
            System.Windows.MessageBox.Show(
                $"The bundled FFmpeg video runtime failed to load:\n\n{failureDetail}\n\nVideo playback (NVR recordings, clips, synchronized playback) will not work. The rest of the application remains usable. Re-installing FenvoRix Companion restores the runtime. Details were written to app.log.",
                "FenvoRix Companion - video runtime check failed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // The activation handle is disposed before the guard, so the listener thread's wait
            // fails rather than outliving the guard.
            _activationListener?.Dispose();
            _activationListener = null;
            _singleInstance?.Dispose();
            _singleInstance = null;
            base.OnExit(e);
        }

        /// <summary>
        /// Per-user single-instance guard. When an instance is already
        /// running, a new launch asks it to bring its window forward and then
        /// shuts itself down.
        /// </summary>
        private SingleInstanceGuard? _singleInstance;

        /// <summary>
        /// Activation event signaled by a second launch; a background thread
        /// waits on it and runs BringExistingWindowToFront on the WPF
        /// Dispatcher. Disposed by <see cref="OnExit"/>.
        /// </summary>
        private EventWaitHandle? _activationListener;

        private bool TryClaimSingleInstance()
        {
            try
            {
                // Scoped to domain and user name, so each Windows account gets its own instance
                // while two launches by the same user collide.
                _singleInstance = SingleInstanceGuard.ForApplication("ZaltaTro", Environment.UserDomainName + "\\" + Environment.UserName);
                if (_singleInstance.TryAcquire())
                {
                    StartActivationListener();
                    return true;
                }

                // A false result means the running instance could not be signaled; the user is
                // told, and this launch still exits rather than starting a second copy.
                if (!_singleInstance.SignalFirstInstance())
                {
                    System.Windows.MessageBox.Show(
                        "FenvoRix Companion is already running, but its window did not respond. If you cannot find it, end the existing ZaltaTro process and start again.",
                        "FenvoRix Companion",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                // A launch that lost the claim releases its handle before shutting down, so it
                // holds nothing the first instance owns.
                _singleInstance.Dispose();
                _singleInstance = null;
                return false;
            }
            catch (Exception ex)
            {
                // Fail open: a broken guard must not block startup.
                AppFileLog.Append("Startup", "Single-instance guard unavailable, continuing: " + ex.Message);
                // Fail open: with no guard, no activation listener is started, and a second launch
                // can also run.
                _singleInstance = null;
                return true;
            }
        }

        private void StartActivationListener()
        {
            if (_singleInstance == null)
            {
                return;
            }

            _activationListener = _singleInstance.CreateActivationListener();
            // Captured into a local so the thread keeps its own reference even after OnExit sets
            // the field to null.
            EventWaitHandle listener = _activationListener;
            new Thread(() =>
            {
                // Waits with no timeout; the loop ends when the wait reports false or the
                // dispatcher goes away, and as a background thread it never keeps the process
                // alive.
                while (SingleInstanceGuard.WaitForActivationRequest(listener, Timeout.InfiniteTimeSpan))
                {
                    try
                    {
                        // Invoke blocks this thread until the window has been brought forward, so
                        // repeated signals are handled one at a time in order.
                        Dispatcher.Invoke(new Action(BringExistingWindowToFront));
                    }
                    catch (TaskCanceledException)
                    {
                        // Dispatcher.Invoke throws TaskCanceledException once the dispatcher is
                        // shutting down; ending the loop lets the background thread finish instead
                        // of spinning on a dead dispatcher.
                        break;
                    }
                }
            })
            {
                IsBackground = true,
                Name = "ZaltaTro.SingleInstanceActivation"
            }.Start();
        }

        private static void BringExistingWindowToFront()
        {
            System.Windows.Window? window = Current?.MainWindow;
            if (window == null)
            {
                return;
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Activate();
            // Raising Topmost and immediately restoring it lifts the window above other top-level
            // windows without leaving it pinned there; Activate alone may only flash the taskbar
            // button when another process owns the foreground.
            bool wasTopmost = window.Topmost;
            window.Topmost = true;
            // Restores the caller's own Topmost setting, so a window that was already topmost
            // stays that way.
            window.Topmost = wasTopmost;
            window.Focus();
        }

        /// <summary>
        /// Claims the single instance, applies the per-user startup lock
        /// before any UI is shown (fail-open: a failure there must not block
        /// the rest of startup), then builds the shared services and shows
        /// either the main shell or the login window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The claim comes before any service or window is built, so a losing launch only
            // signals and exits.
            if (!TryClaimSingleInstance())
            {
                // Shutdown is used instead of returning alone because OnStartup would otherwise
                // leave a running application with no window.
                Shutdown();
                return;
            }

            try
            {
                ZaltaTro.Core.Startup.StartupLockOutcome lockOutcome =
                    ZaltaTro.App.Windows.StartupSettingsWindow.CreateService()
                        .ApplyAtLaunch(e.Args, new ZaltaTro.Core.Startup.Win32WorkstationLocker());
                if (lockOutcome != ZaltaTro.Core.Startup.StartupLockOutcome.NotConfigured)
                {
                    AppLog.Log.Info("Startup", $"startup lock: {lockOutcome}");
                }
            }
            catch (Exception ex)
            {
                AppLog.Log.Warn("Startup", $"startup lock skipped: {ex.Message}", ex);
            }

            // Shared request log for every FenvoRixApiClient built in this
            // process; assigned before any client is constructed below.
            FenvoRixApiClient.DefaultRequestLog = AppLog.Log;

            // Verify the bundled FFmpeg runtime actually loads in this process.
            // See VerifyFfmpegPlaybackRuntimeOrWarn.
            VerifyFfmpegPlaybackRuntimeOrWarn();

            // Localizes FlowDirection and FontFamily for every window loaded
            // from now on.
            EventManager.RegisterClassHandler(typeof(System.Windows.Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnAnyWindowLoaded));

            // Records which build this launch actually loaded.
            AppFileLog.Append("Startup", BuildInfo.VersionAndShaLine);

            // Exception logging on every unhandled-exception path. Dispatcher
            // exceptions are marked handled so a single unexpected exception
            // doesn't take the whole app down, but they are always recorded.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // This handler only records; an AppDomain unhandled exception still ends the process.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            UserPreferenceStore preferenceStore = new UserPreferenceStore();
            // A server base URL saved in the user's preferences takes
            // precedence; otherwise the machine-wide server config is used,
            // if any.
            MachineServerConfigStore machineConfigStore = new MachineServerConfigStore();
            // Saved user preference wins; the machine config is used only when none is saved, and
            // Initialize may receive null when neither exists.
            ServerEndpoint.Initialize(preferenceStore.LoadServerBaseUrl() ?? machineConfigStore.TryRead());
            MachineServerPublisher = MachineServerConfigPublisher.Attach(machineConfigStore);

            FenvoRixApiClient api = new FenvoRixApiClient(new HttpClient(), () => ServerEndpoint.BaseUrl);
            AuthClient authClient = new AuthClient(api);
            WindowsCredentialStore credentialStore = new WindowsCredentialStore();
            // Credentials issued by one server are not valid for another:
            // drop the token, site id and VPN client id whenever the server
            // base URL changes.
            ServerEndpoint.BaseUrlChanged += _ => { credentialStore.ClearToken(); credentialStore.ClearSiteId(); credentialStore.ClearVpnClientId(); };
            LocaleCatalog localeCatalog = new LocaleCatalog(preferenceStore);
            // Point the companion chrome at the loaded locale's flow direction.
            ApplyFlowDirection(localeCatalog.CurrentLocale);
            // The theme is applied to the Application's merged resource
            // dictionaries.
            ThemeCatalog themeCatalog = new ThemeCatalog(localeCatalog, preferenceStore, Current.Resources.MergedDictionaries);
            themeCatalog.ApplyTheme(themeCatalog.CurrentThemeId);
            // Must be set before any window is shown, because the windows' localized markup reads
            // this catalog while loading.
            LocKeyExtension.Catalog = localeCatalog;
            // Shared by LocKeyExtension for localized value registration.
            LocKeyExtension.Registry = new LocalizedValueRegistry();

            string? existingToken = credentialStore.LoadToken();
            if (existingToken != null)
            {
                // The refresh runs on a thread-pool thread and is waited on synchronously;
                // Task.Run avoids a deadlock that awaiting on the UI synchronization context could
                // cause, at the cost of blocking startup until the server answers.
                LoginResult refreshResult = Task.Run(() => authClient.RefreshTokenAsync(existingToken)).GetAwaiter().GetResult();
                if (refreshResult.Success)
                {
                    try
                    {
                        credentialStore.SaveToken(refreshResult.JwtToken);
                    }
                    catch (System.InvalidOperationException)
                    {
                    }

                    new MainShellWindow(refreshResult.JwtToken, credentialStore, localeCatalog).Show();
                }
                else
                {
                    // Only an explicit credential rejection clears the stored token; other
                    // failures, such as the network, keep it for a retry on the next launch.
                    if (refreshResult.Reason == LoginFailureReason.InvalidCredentials)
                    {
                        credentialStore.ClearToken();
                    }

                    new LoginWindow(authClient, credentialStore, localeCatalog, new GoogleOAuthClient(new HttpClient(), GoogleClientId)).Show();
                }
            }
            else
            {
                new LoginWindow(authClient, credentialStore, localeCatalog, new GoogleOAuthClient(new HttpClient(), GoogleClientId)).Show();
            }

            // Also record a successful startup once the dispatcher has gone
            // idle after the work already queued. Best-effort.
            Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    LaunchHealthTracker.CreateDefault().RecordLaunchHealthy(
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown");
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // Fire-and-forget: each task catches its own failures, and anything that escapes lands
            // in the unobserved-task handler registered above.
            _ = CheckForUpdatesAsync(api, localeCatalog);
            _ = ReportInstalledVersionAsync(api);
            _ = BackgroundSyncSetup.RunAtStartupAsync();
            // Scheduled database backup for the whole session.
            try
            {
                ZaltaTro.App.Backup.CompanionDbBackupScheduler.Start(null);
            }
            catch
            {
                // Best-effort: companion startup must never be aborted by a
                // backup scheduler failure.
            }

            string currentBuildVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            // A count of 1 is a single unfinished launch and logs nothing; the message counts
            // earlier failures as count minus 1, e.g. count 3 logs 2 failures and, being over 2,
            // also shows the dialog.
            if (_launchAttemptCountBeforeThisRun > 1)
            {
                // Best-effort visibility: log a recovery after earlier launches
                // that did not finish starting, and show a hint after more
                // than one such launch.
                try
                {
                    int priorFailures = _launchAttemptCountBeforeThisRun - 1;
                    AppLog.Log.LogUserVisible(
                        Core.Diagnostics.CompanionLogLevel.NonCritical,
                        "LaunchHealth",
                        $"recovered after {priorFailures} launch(es) that did not finish starting (now on {currentBuildVersion})");
                    if (_launchAttemptCountBeforeThisRun > 2)
                    {
                        System.Windows.MessageBox.Show(
                            string.Format(localeCatalog.Get("launchHealth.recoveredHint"), priorFailures),
                            localeCatalog.Get("launchHealth.recoveredTitle"),
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                }
                catch
                {
                }
            }

            // A completed startup clears the whole launch-attempt record.
            LaunchHealthTracker.CreateDefault().RecordLaunchHealthy(currentBuildVersion);
        }

        /// <summary>
        /// Reports the installed companion version once at startup through
        /// the sync endpoint, with an empty batch. Best-effort and separate
        /// from the normal sync cadence.
        /// </summary>
        private static async Task ReportInstalledVersionAsync(ZaltaTro.Core.FenvoRixApiClient api)
        {
            try
            {
                string? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                CompanionSyncClient client = new CompanionSyncClient(api, version);
                await client.SyncBatchAsync(
                    System.Array.Empty<ZaltaTro.Core.Sync.SyncQueueItem>(),
                    new System.Collections.Generic.List<ZaltaTro.Core.Sync.ActivityLogEntry>());
            }
            catch (Exception)
            {
                // Best-effort; never blocks startup or surfaces to the user.
            }
        }

        private void OnDispatcherUnhandledException(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogUnhandledException("DispatcherUnhandledException", e.Exception);
            // Marking it handled keeps the dispatcher running after one unexpected exception on
            // the UI thread.
            e.Handled = true;
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case null is logged as "no
            // exception object".
            LogUnhandledException("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandledException("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marks the exception observed so it does not escalate once the faulted task is
            // collected.
            e.SetObserved();
        }

        /// <summary>
        /// Appends a record to <c>logs\app.log</c> in the user data folder with
        /// the full stack trace plus any InnerException chain. Must never throw
        /// itself -- this is the last-resort handler for an exception that
        /// could otherwise fail silently.
        /// </summary>
        private static void LogUnhandledException(string source, Exception? exception)
        {
            try
            {
                string logsDirectory = UserDataPaths.Combine("logs");
                System.IO.Directory.CreateDirectory(logsDirectory);
                string logPath = System.IO.Path.Combine(logsDirectory, "app.log");

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append('[').Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append("] ");
                sb.Append(source).Append(": ");
                AppendExceptionDetails(sb, exception);
                sb.AppendLine();

                // A failure here is swallowed: throwing from a last-resort handler would hide the
                // original exception.
                System.IO.File.AppendAllText(logPath, sb.ToString());
            }
            catch
            {
            }
        }

        private static void AppendExceptionDetails(System.Text.StringBuilder sb, Exception? exception)
        {
            if (exception == null)
            {
                sb.Append("(no exception object available)");
                return;
            }

            sb.Append(exception.GetType().FullName).Append(": ").Append(exception.Message);
            sb.AppendLine();
            sb.AppendLine(exception.StackTrace ?? "(no stack trace)");

            // Walks the whole InnerException chain, so exceptions wrapped several levels deep keep
            // every stack trace.
            for (Exception? inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append("Inner exception: ").Append(inner.GetType().FullName).Append(": ").Append(inner.Message);
                sb.AppendLine();
                sb.AppendLine(inner.StackTrace ?? "(no stack trace)");
            }
        }

        private static async Task CheckForUpdatesAsync(ZaltaTro.Core.FenvoRixApiClient api, LocaleCatalog locale)
        {
            string currentVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString() ?? "1.0.0";
            UpdateStatusStore statusStore = new UpdateStatusStore();

            try
            {
                UpdateChecker checker = new UpdateChecker(api);
                UpdateInfo result = await checker.CheckAsync(currentVersion);
                statusStore.RecordSuccess(currentVersion, result.LatestVersion, result.UpdateAvailable);
                const string Tag = "UpdateCheck";
                AppFileLog.Append(Tag, $"ok: current={currentVersion} latest={result.LatestVersion ?? "(none)"} updateAvailable={result.UpdateAvailable}");

                if (result.PendingReleaseNotes.Count > 0
                    && System.Windows.Application.Current.MainWindow is MainShellWindow mainShell)
                {
                    mainShell.ShowReleaseNotesBanner(result.PendingReleaseNotes);
                }

                if (result.UpdateAvailable)
                {
                    string title = result.Urgent ? locale.Get("appUpdate.urgentTitle") : locale.Get("appUpdate.title");
                    // An urgent update uses the server's own text only when it is not blank;
                    // otherwise the generic message with the latest version.
                    string message = result.Urgent && !string.IsNullOrWhiteSpace(result.UrgentMessage)
                        ? result.UrgentMessage!
                        : string.Format(locale.Get("appUpdate.availableMessage"), result.LatestVersion);

                    // Routed through the shared ConfirmationDialog control.
                    bool confirmed = ZaltaTro.App.Controls.ConfirmationDialog.Ask(
                        System.Windows.Application.Current.MainWindow,
                        title,
                        message,
                        result.DownloadUrl,
                        confirmLabel: locale.Get("appUpdate.updateNow"),
                        cancelLabel: locale.Get("appUpdate.remindLater"));
                    if (confirmed)
                    {
                        // Same apply path for urgent and normal updates.
                        await ApplyVelopackUpdateAsync(
                            manualDownloadUrl: result.DownloadUrl,
                            locale: locale);
                    }
                }
            }
            catch (Exception ex)
            {
                // An update check failure must never break the rest of the
                // application; it is recorded in the update status and the
                // file log.
                statusStore.RecordFailure(currentVersion, ex.Message);
                AppFileLog.Append("UpdateCheck", $"FAILED: current={currentVersion} {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static readonly SemaphoreSlim _velopackApplyGate = new(1, 1);

        /// <summary>
        /// Checks the companion's Velopack feed, downloads the update while
        /// reporting progress to the main shell, then applies it and restarts.
        /// An empty feed or any failure shows a dialog that offers
        /// <paramref name="manualDownloadUrl"/> as a manual download link.
        /// </summary>
        internal static async System.Threading.Tasks.Task ApplyVelopackUpdateAsync(string manualDownloadUrl, LocaleCatalog locale)
        {
            // Only one download/apply may run at a time in this process; a
            // concurrent second request is logged and skipped. SemaphoreSlim
            // because the guard is held across awaits.
            if (!await _velopackApplyGate.WaitAsync(0).ConfigureAwait(true))
            {
                ZaltaTro.App.Diagnostics.AppFileLog.Append("UpdateCheck", "SKIPPED: an update download/apply is already in flight in this process");
                return;
            }
            try
            {
                string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
                UpdateStatusStore statusStore = new UpdateStatusStore();
                try
                {
                    Velopack.UpdateManager manager = new Velopack.UpdateManager(
                        new Velopack.Sources.SimpleWebSource("https://updates.example/static/companion/velopack/"));

                    Velopack.UpdateInfo? update = await manager.CheckForUpdatesAsync();
                    // A null result means the feed offers nothing newer, even though the server
                    // check reported an update; the manual link is offered instead.
                    if (update is null)
                    {
                            System.Windows.MessageBox.Show(
                                string.Format(locale.Get("appUpdate.feedUnavailableMessage"), manualDownloadUrl),
                                locale.Get("appUpdate.failedTitle"),
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            return;
                    }

                    await manager.DownloadUpdatesAsync(update, progress =>
                    {
                        try
                        {
                            statusStore.RecordDownloadProgress(currentVersion, progress);
                            // Velopack reports progress off the UI thread;
                            // marshal to the WPF Dispatcher before touching
                            // the main shell.
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                if (System.Windows.Application.Current.MainWindow is MainShellWindow mainShell)
                                {
                                    mainShell.ShowUpdateDownloadProgress(progress);
                                }
                            });
                        }
                        catch
                        {
                            // Progress reporting is a display nicety, never a
                            // reason to abort a real update.
                        }
                    });
                    // ApplyUpdatesAndRestart ends this process, so the return after it is reached
                    // only if it comes back.
                    manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
                    return;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        string.Format(locale.Get("appUpdate.failedMessage"), ex.Message, manualDownloadUrl),
                        locale.Get("appUpdate.failedTitle"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return;
                }
            }
            finally
            {
                // Released on every path, including the early returns above, so a failed attempt
                // never blocks a later one.
                _velopackApplyGate.Release();
            }
        }
    }

    /// <summary>
    /// Background sync service setup for existing users:
    /// <see cref="ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetup.RunAsync"/>
    /// is the one that actually installs. Runs on a background task that
    /// <see cref="App"/> starts at startup without awaiting it, so it never
    /// blocks the shell from appearing.
    /// </summary>
    internal static class BackgroundSyncSetup
    {
        private static readonly object Gate = new object();
        private static bool _shouldOfferRetryEntry;
        private static string? _lastMessage;

        /// <summary>
        /// Whether the last setup run asks the shell to offer an explicit
        /// "set up background sync" retry entry.
        /// </summary>
        internal static bool ShouldOfferRetryEntry
        {
            // Read from the shell and written from a thread-pool task, so both sides take the same
            // lock.
            get { lock (Gate) { return _shouldOfferRetryEntry; } }
            private set { lock (Gate) { _shouldOfferRetryEntry = value; } }
        }

        internal static string? LastMessage
        {
            get { lock (Gate) { return _lastMessage; } }
            private set { lock (Gate) { _lastMessage = value; } }
        }

        internal static Task<ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupResult> RunAtStartupAsync(CancellationToken cancellationToken = default)
        {
            return RunAsync(userRequested: false, cancellationToken);
        }

        internal static Task<ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupResult> RunUserRequestedAsync(CancellationToken cancellationToken = default)
        {
            return RunAsync(userRequested: true, cancellationToken);
        }

        private static Task<ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupResult> RunAsync(bool userRequested, CancellationToken cancellationToken)
        {
            // Task.Run keeps the probes and the install, including the 10000 ms waits, off the
            // caller's thread, including the UI thread at startup.
            return Task.Run(async () =>
            {
                ZaltaTro.Core.Preferences.UserPreferenceStore store = new ZaltaTro.Core.Preferences.UserPreferenceStore();
                bool isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
                // Compares the installed service's version marker with the
                // bundled helper's version, so setup can tell whether the
                // installed service needs to be reinstalled.
                Func<ZaltaTro.Core.SyncAgentService.SyncAgentServiceVersionStatus> queryVersionStatus = () =>
                {
                    string installedMarkerPath = new ZaltaTro.SyncAgent.ServiceInstall.ServiceInstallPlan(
                        System.AppContext.BaseDirectory,
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData)).VersionMarkerPath;
                    string installedVersion = ZaltaTro.Core.SyncAgentService.SyncAgentInstalledVersionReader.Read(installedMarkerPath);
                    string helperPath = ZaltaTro.Core.SyncAgentService.SyncAgentServiceLauncher.ResolveHelperPath(System.AppContext.BaseDirectory);
                    // 10000 is the same wait as the service probe below, passed to the probe along
                    // with the helper path.
                    string bundledVersion = ZaltaTro.Core.SyncAgentService.SyncAgentBundledVersionProbe.Query(helperPath, 10000);
                    return ZaltaTro.Core.SyncAgentService.SyncAgentServiceVersionCheck.Compare(installedVersion, bundledVersion);
                };
                ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupResult result = userRequested
                    ? await ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetup.RunUserRequestedAsync(
                        store,
                        () => ZaltaTro.Core.SyncAgentService.SyncAgentServiceProbe.Query(10000),
                        ct => ZaltaTro.Core.SyncAgentService.SyncAgentServiceLauncher.InstallAsync(System.AppContext.BaseDirectory, ct),
                        isWindows,
                        cancellationToken,
                        queryVersionStatus).ConfigureAwait(false)
                    : await ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetup.RunAsync(
                        store,
                        () => ZaltaTro.Core.SyncAgentService.SyncAgentServiceProbe.Query(10000),
                        ct => ZaltaTro.Core.SyncAgentService.SyncAgentServiceLauncher.InstallAsync(System.AppContext.BaseDirectory, ct),
                        isWindows,
                        cancellationToken,
                        queryVersionStatus).ConfigureAwait(false);
                // Set before logging, so the shell sees the latest outcome even when no setup
                // action ran.
                ShouldOfferRetryEntry = result.OfferRetryEntry;
                LastMessage = result.Message;
                // A run that took no action writes no log line, so ordinary startups add nothing
                // to the file log.
                if (result.Action != ZaltaTro.Core.SyncAgentService.SyncAgentServiceSetupAction.None)
                {
                    const string Tag = "SyncAgentService";
                    ZaltaTro.App.Diagnostics.AppFileLog.Append(Tag,
                        $"action={result.Action} presence={result.Presence} " +
                        $"outcome={( result.Outcome?.ToString() ?? "none")} " +
                        $"rawExit={result.RawExitCode} state={result.StateAfter}");
                }

                return result;
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Shared, process-wide bookmark store used by the restore actions.
    /// </summary>
    internal static class BookmarkServices
    {
        /// <summary>
        /// Settable and initially null; readers must handle a store that has not been assigned.
        /// </summary>
        public static ZaltaTro.Core.Recording.Bookmarks.BookmarkStore? Store { get; set; }
    }
}
