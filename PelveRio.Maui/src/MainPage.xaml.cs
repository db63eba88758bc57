/*
 * Loads saved settings into the shared engine options, validates them, runs the engine runner on a
 * background task, and mirrors its progress into status labels and a capped activity log. On first
 * appearance it runs the startup update check, records the current registrations as a baseline and
 * starts the engine automatically. Later appearances, such as returning from Settings, only reload
 * settings and report whether the registrations changed. A non-null cancellation source marks a
 * run in progress, which blocks a second start and the Settings page. Log and status updates are
 * posted to the main thread, so the background runner can call them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using PelveRio.Runtime;

namespace PelveRio.Maui;

public partial class MainPage : ContentPage
{
    private readonly ReportingEngineRunner _runner;
    private readonly ReportingEngineOptions _options;
    private readonly ReportingEngineSettingsStore _settingsStore;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Output root as configured at construction. It is kept because ApplySettings overwrites
    /// _options.OutputRoot and needs this value as the fallback when saved settings leave the
    /// folder blank.
    /// </summary>
    private readonly string _defaultOutputRoot;
    /// <summary>
    /// Backs the log list. AppendLog keeps it at no more than 1000 entries, dropping the oldest
    /// first.
    /// </summary>
    private readonly ObservableCollection<ActivityLogEntry> _logEntries = [];
    /// <summary>
    /// Non-null from a validated start until the runner's finally block runs on the UI thread.
    /// StartEngineAsync, StopButton_Clicked and SettingsButton_Clicked treat it as the running
    /// flag.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _runnerTask;
    /// <summary>
    /// Set on the first OnAppearing, so the update check and auto-start happen once and later
    /// appearances only refresh settings.
    /// </summary>
    private bool _autoStarted;
    /// <summary>
    /// True during the startup update check; StartEngineAsync returns early while it is set.
    /// </summary>
    private bool _checkingForUpdates;
    /// <summary>
    /// Set by the runner task when the engine throws, so its finally block leaves the Faulted
    /// status in place instead of switching to Stopped.
    /// </summary>
    private bool _isFaulted;
    /// <summary>
    /// Key, branch and terminal tuples from the last settings refresh, in order. It is null until
    /// the first refresh, which therefore records a baseline rather than a change.
    /// </summary>
    private List<(string LicenseKey, int BranchId, int TerminalNo)>? _lastKnownRegistrations;

    public MainPage(
        ReportingEngineRunner runner,
        ReportingEngineOptions options,
        ReportingEngineSettingsStore settingsStore,
        IServiceProvider services)
    {
        InitializeComponent();
        _runner = runner;
        _options = options;
        _settingsStore = settingsStore;
        _services = services;
        _defaultOutputRoot = options.OutputRoot;
        LogList.ItemsSource = _logEntries;

        OutputPathLabel.Text = _options.OutputRoot;
        SetStatus(EngineUiState.Stopped);
        UpdateLogSummary();
        AppendLog("Reporting engine interface is ready.", ActivityLogLevel.Information);
        AppendLog($"Reports will be written to {_options.OutputRoot}", ActivityLogLevel.Information);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_autoStarted)
        {
            // Page being restored from the settings navigation stack — refresh
            // whatever the user saved, but don't touch the running engine.
            await RefreshConfigurationSummaryAsync(announceChanges: true);
            return;
        }

        _autoStarted = true;

        // Both buttons stay disabled and starts are refused while the update check runs. The
        // finally re-enables Start even if the check throws.
        _checkingForUpdates = true;
        SetControlsForStarting();
        try
        {
            await Platforms.Windows.StartupUpdater.CheckAsync(message =>
            {
                AppendLog(message, ActivityLogLevel.Information);
            });
        }
        finally
        {
            _checkingForUpdates = false;
            SetControlsForStopped();
        }

        // announceChanges is false here, so this first load only records the baseline
        // registrations before the automatic start.
        await RefreshConfigurationSummaryAsync(announceChanges: false);
        await StartEngineAsync(isAutoStart: true);
    }

    private async void StartButton_Clicked(object? sender, EventArgs e)
    {
        await StartEngineAsync(isAutoStart: false);
    }

    /// <summary>
    /// Reloads settings before each start so edits made in Settings take effect, then validates
    /// them and launches the runner on a thread-pool task without awaiting it. The caller returns
    /// once the task is queued.
    /// </summary>
    private async Task StartEngineAsync(bool isAutoStart)
    {
        if (_checkingForUpdates || _cts is not null)
            return;

        try
        {
            SetStatus(EngineUiState.Starting);
            SetControlsForStarting();

            var settings = await _settingsStore.LoadAsync();
            ApplySettings(settings);
            UpdateConfigurationLabels(settings.GetCompanyRegistrations());

            // The first failing check stops the start with a warning. _cts stays null, so Start
            // can be tried again after fixing the settings.
            if (GetConfigurationError() is { } configurationError)
            {
                AppendLog(configurationError, ActivityLogLevel.Warning);
                SetStatus(EngineUiState.ConfigurationRequired, configurationError);
                SetControlsForStopped();
                return;
            }

            _isFaulted = false;
            // Created only after validation passes, so a failed check never leaves the page marked
            // as running.
            _cts = new CancellationTokenSource();
            AppendLog(
                isAutoStart ? "Automatic engine start requested." : "Engine start requested.",
                ActivityLogLevel.Information);

            SetStatus(EngineUiState.Running);
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;

            _runnerTask = Task.Run(async () =>
            {
                try
                {
                    // Runs until cancelled or failed. Log messages are levelled by keyword, and
                    // each identity report replaces the configured branch and terminal labels with
                    // the values the engine resolved.
                    await _runner.RunAsync(
                        _cts.Token,
                        message => AppendLog(message, InferLogLevel(message)),
                        identity =>
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                BranchNameLabel.Text = identity.BranchName;
                                TerminalNoLabel.Text = identity.TerminalNo.ToString();
                                BranchIdLabel.Text = $"{identity.CompanyName} · Branch ID: {identity.BranchId}";
                            });
                        });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Stop is the normal exit and is logged as a success.
                    AppendLog("Engine stopped normally.", ActivityLogLevel.Success);
                }
                catch (Exception ex)
                {
                    // Checked by the finally block below, so the Faulted status is not replaced by
                    // Stopped.
                    _isFaulted = true;
                    AppendLog($"The reporting engine stopped unexpectedly: {GetFriendlyMessage(ex)}", ActivityLogLevel.Error);
                    SetStatus(EngineUiState.Faulted);
                }
                finally
                {
                    // The reset runs on the UI thread, where the buttons and the _cts checks are
                    // used. Only after it runs can the engine be started again.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _cts?.Dispose();
                        _cts = null;
                        _runnerTask = null;
                        SetControlsForStopped();

                        if (!_isFaulted)
                            SetStatus(EngineUiState.Stopped);
                    });
                }
            });
        }
        catch (Exception ex)
        {
            // Reached when loading or applying settings throws before the runner is launched.
            AppendLog($"The engine could not be started: {GetFriendlyMessage(ex)}", ActivityLogLevel.Error);
            SetStatus(EngineUiState.ConfigurationRequired, GetFriendlyMessage(ex));
            SetControlsForStopped();
        }
    }

    /// <summary>
    /// Only signals cancellation and waits. The runner task's own finally block resets the buttons,
    /// fields and status.
    /// </summary>
    private async void StopButton_Clicked(object? sender, EventArgs e)
    {
        if (_cts is null)
            return;

        SetStatus(EngineUiState.Stopping);
        StopButton.IsEnabled = false;
        AppendLog("Stopping the reporting engine...", ActivityLogLevel.Information);

        _cts.Cancel();
        var runnerTask = _runnerTask;

        if (runnerTask is not null)
        {
            try
            {
                await runnerTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private void ClearLogButton_Clicked(object? sender, EventArgs e)
    {
        _logEntries.Clear();
        // With no entries, the summary shows No activity yet and disables Clear.
        UpdateLogSummary();
    }

    private async void SettingsButton_Clicked(object? sender, EventArgs e)
    {
        // Registrations cannot be edited while a run is in progress. The status stays Running,
        // with an explanatory detail.
        if (_cts is not null)
        {
            AppendLog("Stop the engine before changing company registrations.", ActivityLogLevel.Warning);
            SetStatus(EngineUiState.Running, "Stop the engine before opening configuration settings.");
            return;
        }

        // The page is resolved from the service provider on each click. Returning from it raises
        // OnAppearing again, which refreshes the configuration summary.
        var settingsPage = _services.GetRequiredService<SettingsPage>();
        await Navigation.PushAsync(settingsPage);
    }

    private void OpenReportsFolderButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var outputRoot = _options.OutputRoot;

            if (string.IsNullOrWhiteSpace(outputRoot))
            {
                AppendLog("The reports folder has not been configured.", ActivityLogLevel.Warning);
                return;
            }

            // The folder is created first so Explorer opens an existing folder, and the path is
            // quoted so spaces keep it as one argument.
            Directory.CreateDirectory(outputRoot);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{outputRoot}\"",
                UseShellExecute = true
            });
            AppendLog("Reports folder opened.", ActivityLogLevel.Success);
        }
        catch (Exception ex)
        {
            AppendLog($"The reports folder could not be opened: {GetFriendlyMessage(ex)}", ActivityLogLevel.Error);
        }
    }

    /// <summary>
    /// Reloads settings outside a start, applies them to the options, and compares the
    /// registrations with the previous load. For example, a baseline of (K1, 3, 1) followed by (K1,
    /// 3, 2) counts as changed. The same entries in a different order also count, since
    /// SequenceEqual compares by position.
    /// </summary>
    private async Task RefreshConfigurationSummaryAsync(bool announceChanges)
    {
        try
        {
            var settings = await _settingsStore.LoadAsync();
            ApplySettings(settings);

            var registrations = settings.GetCompanyRegistrations();
            UpdateConfigurationLabels(registrations);

            var fingerprint = registrations
                .Select(r => (r.LicenseKey, r.BranchId, r.TerminalNo))
                .ToList();

            var changed = _lastKnownRegistrations is not null
                && !_lastKnownRegistrations.SequenceEqual(fingerprint);

            _lastKnownRegistrations = fingerprint;

            if (announceChanges && changed)
            {
                AppendLog(
                    $"Configuration updated: {registrations.Count} company registration(s). Start the engine to apply it.",
                    ActivityLogLevel.Success);
                SetStatus(
                    EngineUiState.Stopped,
                    "Configuration updated. Start the engine to apply the company registrations.");
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Configuration could not be loaded: {GetFriendlyMessage(ex)}", ActivityLogLevel.Error);
            SetStatus(EngineUiState.ConfigurationRequired, GetFriendlyMessage(ex));
        }
    }

    /// <summary>
    /// Copies saved settings into the shared options the runner reads. A blank worker name becomes
    /// RptEngineMaui, and a blank output root becomes the construction-time default.
    /// </summary>
    private void ApplySettings(ReportingEngineSettings settings)
    {
        _options.WorkerName = string.IsNullOrWhiteSpace(settings.WorkerName)
            ? "RptEngineMaui"
            : settings.WorkerName;

        _options.OutputRoot = string.IsNullOrWhiteSpace(settings.OutputRoot)
            ? _defaultOutputRoot
            : settings.OutputRoot;

        // Registrations are copied into new objects that hold only key, branch and terminal.
        _options.CompanyRegistrations = settings.GetCompanyRegistrations()
            .Select(r => new CompanyRegistration
            {
                LicenseKey = r.LicenseKey,
                BranchId = r.BranchId,
                TerminalNo = r.TerminalNo
            })
            .ToList();

        // Clear any legacy scalar values so they can't take over from the registrations.
        _options.LicenseKey = string.Empty;
        _options.BranchId = 0;
        _options.TerminalNo = 0;

        OutputPathLabel.Text = _options.OutputRoot;
    }

    /// <summary>
    /// With zero registrations, the labels show Not configured and dashes. With one registration at
    /// branch 4, terminal 2, they show Branch ID: 4 and terminal 2. With three, they show 3
    /// companies registered and Per company in the configuration rows.
    /// </summary>
    private void UpdateConfigurationLabels(IReadOnlyList<CompanyRegistration> registrations)
    {
        ConfigurationCompanyLabel.Text = registrations.Count switch
        {
            0 => "Not configured",
            1 => "1 company registered",
            _ => $"{registrations.Count} companies registered"
        };

        // Until the engine logs in and reports back a real branch/terminal, promote the
        // configured identity for the single-company case. Multi-company setups can't
        // show a single "active" identity this far ahead of time.
        var single = registrations.Count == 1 ? registrations[0] : null;

        // This placeholder stays until the runner's identity callback sets the real branch name.
        BranchNameLabel.Text = registrations.Count > 0 ? "Waiting for report jobs" : "Not configured";
        BranchIdLabel.Text = single is not null ? $"Branch ID: {single.BranchId}" : "Branch ID: -";
        TerminalNoLabel.Text = single?.TerminalNo.ToString() ?? "-";
        ConfigurationBranchLabel.Text = single?.BranchId.ToString() ?? (registrations.Count > 0 ? "Per company" : "-");
        ConfigurationTerminalLabel.Text = single?.TerminalNo.ToString() ?? (registrations.Count > 0 ? "Per company" : "-");
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; null means the engine may start. Only
    /// one registration has to be complete: entries with terminal 0 and terminal 2 pass, as long as
    /// the second also has a key and a branch above zero.
    /// </summary>
    private string? GetConfigurationError()
    {
        if (string.IsNullOrWhiteSpace(_options.GlobalConnectionString))
            return "The global database connection is missing from appsettings.json.";

        if (string.IsNullOrWhiteSpace(_options.TenantConnectionString))
            return "The tenant database connection is missing from appsettings.json.";

        var registrations = _options.GetCompanyRegistrations();

        if (registrations.Count == 0)
            return "Add at least one company license in Settings before starting the engine.";

        if (!registrations.Any(r =>
                !string.IsNullOrWhiteSpace(r.LicenseKey) &&
                r.BranchId > 0 &&
                r.TerminalNo > 0))
        {
            return "Add a company registration with a license key, branch ID and terminal number greater than zero.";
        }

        return null;
    }

    /// <summary>
    /// Blank messages are dropped. The rest are trimmed and added on the main thread, so the runner
    /// task can log from its own thread.
    /// </summary>
    private void AppendLog(string message, ActivityLogLevel level)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            var entry = new ActivityLogEntry(message.Trim(), level);
            _logEntries.Add(entry);

            // Adding entry 1001 removes the oldest one, so the list holds at most 1000 entries.
            while (_logEntries.Count > 1000)
                _logEntries.RemoveAt(0);

            UpdateLogSummary(entry);

            if (_logEntries.Count > 0)
                LogList.ScrollTo(_logEntries.Count - 1, position: ScrollToPosition.End, animate: false);
        });
    }

    /// <summary>
    /// Without a given entry, it falls back to the last entry's time, or to No activity yet when
    /// the list is empty. Clear is enabled only when entries exist.
    /// </summary>
    private void UpdateLogSummary(ActivityLogEntry? latest = null)
    {
        var count = _logEntries.Count;
        LogCountLabel.Text = count == 1 ? "1 log entry" : $"{count} log entries";
        ClearLogButton.IsEnabled = count > 0;

        if (latest is null)
        {
            LastActivityLabel.Text = count == 0
                ? "No activity yet"
                : _logEntries[^1].Timestamp.ToString("HH:mm:ss");
        }
        else
        {
            LastActivityLabel.Text = latest.Timestamp.ToString("HH:mm:ss");
        }
    }

    /// <summary>
    /// Runs on the main thread, so it can be called from the runner task. A non-blank detail
    /// replaces the state's default description, and the foreground colour is shared by the label
    /// and the indicator dot.
    /// </summary>
    private void SetStatus(EngineUiState state, string? detail = null)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var presentation = state switch
            {
                EngineUiState.Starting => new StatusPresentation(
                    "Starting",
                    "Preparing database connections and loading company registrations.",
                    "#FFF4DD",
                    "#9A5B13"),

                EngineUiState.Running => new StatusPresentation(
                    "Running",
                    "The engine is online and polling for report jobs.",
                    "#E8F5EF",
                    "#187A55"),

                EngineUiState.Stopping => new StatusPresentation(
                    "Stopping",
                    "Waiting for the active operation to stop safely.",
                    "#FFF4DD",
                    "#9A5B13"),

                EngineUiState.ConfigurationRequired => new StatusPresentation(
                    "Configuration required",
                    "Add a company license, branch and terminal in Settings before starting the engine.",
                    "#FDECEA",
                    "#B42318"),

                EngineUiState.Faulted => new StatusPresentation(
                    "Attention required",
                    "The engine encountered an error. Review the activity log before restarting.",
                    "#FDECEA",
                    "#B42318"),

                _ => new StatusPresentation(
                    "Stopped",
                    "The reporting engine is not running.",
                    "#EAF2FF",
                    "#175CD3")
            };

            var color = Color.FromArgb(presentation.Foreground);

            StatusLabel.Text = presentation.Label;
            StatusLabel.TextColor = color;
            StatusIndicator.Color = color;
            StatusPill.BackgroundColor = Color.FromArgb(presentation.Background);
            StatusDetailLabel.Text = string.IsNullOrWhiteSpace(detail) ? presentation.Detail : detail;
        });
    }

    /// <summary>
    /// Disables both buttons while an update check or a start is in progress.
    /// </summary>
    private void SetControlsForStarting()
    {
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = false;
    }

    private void SetControlsForStopped()
    {
        StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
    }

    /// <summary>
    /// Checks keyword groups in the order error, warning, success, and the first group that matches
    /// wins. For example, "Job failed after complete export" is an Error because fail is checked
    /// before complete. "Ready but config missing" is a Warning. Matches are substring-based, so
    /// "errors" also counts.
    /// </summary>
    private static ActivityLogLevel InferLogLevel(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return ActivityLogLevel.Information;

        if (message.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("crash", StringComparison.OrdinalIgnoreCase))
        {
            return ActivityLogLevel.Error;
        }

        if (message.Contains("warning", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("missing", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("invalid", StringComparison.OrdinalIgnoreCase))
        {
            return ActivityLogLevel.Warning;
        }

        if (message.Contains("complete", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("success", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("ready", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("claimed job", StringComparison.OrdinalIgnoreCase))
        {
            return ActivityLogLevel.Success;
        }

        return ActivityLogLevel.Information;
    }

    /// <summary>
    /// Type arms are tested first, so subclasses of IOException such as FileNotFoundException get
    /// the generic file message instead of their own text. Other exceptions show their own message
    /// unless it is blank.
    /// </summary>
    private static string GetFriendlyMessage(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Windows denied access to a required file or folder.",
        IOException => "A required file or folder is unavailable.",
        TimeoutException => "The operation timed out.",
        _ when !string.IsNullOrWhiteSpace(ex.Message) => ex.Message,
        _ => "An unexpected error occurred."
    };

    /// <summary>
    /// Texts and two colour strings for one engine state. Foreground colours the status label and
    /// dot; Background colours the pill.
    /// </summary>
    private sealed record StatusPresentation(
        string Label,
        string Detail,
        string Background,
        string Foreground);

    /// <summary>
    /// Stopped has no arm of its own in SetStatus and uses the fallback presentation.
    /// </summary>
    private enum EngineUiState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        ConfigurationRequired,
        Faulted
    }
}
