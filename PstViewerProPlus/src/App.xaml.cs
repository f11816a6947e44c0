/*
 * Starts the WPF app. A lone telemetry switch is handled first, and the app shuts down before any
 * window exists. Otherwise the services are built by hand and passed into MainViewModel and
 * WizardShellViewModel, and MainWindow is shown with the shell as its data context. A first
 * argument naming a case folder or manifest opens that case, and one naming an existing .pst file
 * is queued and processed. Global exception handlers log through the shared logger and are
 * detached in OnExit, which also disposes the shell and the logger.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PstViewer.Services;
using PstViewer.ViewModels;
using PstViewer.Views;
using PstViewer.Application;
using PstViewer.Themes;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Preview;
using PstViewer.Infrastructure.Reporting;
using PstViewer.Infrastructure.Storage;

namespace PstViewer;

public partial class App : System.Windows.Application
{
    private WizardShellViewModel? _shellViewModel;
    private SerilogDiagnosticLogger? _logger;
    /// <summary>
    /// Reentrancy flag for the dispatcher handler. It is 1 while an error dialog is showing, so a
    /// UI exception raised meanwhile is only logged and gets no second dialog.
    /// </summary>
    private int _handlingUiException;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base.OnStartup, so the telemetry switches never create the logger, the
        // services or a window.
        if (HandleTelemetryCommand(e.Args))
        {
            return;
        }

        base.OnStartup(e);
        try
        {
            var appDataRoot = AppDomain.CurrentDomain.BaseDirectory;
            _logger = new SerilogDiagnosticLogger();

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            var userSettings = new FileUserSettingsService();
            // Only the saved value "Dark", in any casing, selects the dark theme; any other value,
            // including null, gives the light theme.
            ThemeManager.Initialize(string.Equals(userSettings.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light);
            NavigationFocusHelper.Initialize();
            var caseStore = new CaseFileStore();
            var caseFactory = new SqliteCaseRepositoryFactory(_logger);
            var pstReader = new WorkerPstReader(_logger, appDataRoot);
            var reportService = new CaseReportService();

            var splitService = new PstSplitService(pstReader, _logger);
            var exportService = new ComprehensiveExportService();
            var driveScanService = new DriveScanService();

            var workspaceService = new CaseWorkspaceService(
                caseStore,
                caseFactory,
                pstReader,
                reportService,
                _logger,
                splitService,
                exportService,
                driveScanService);

            var previewService = new SafeHtmlPreviewService();
            var dialogService = new WpfDialogService(userSettings);
            var licenseState = new LicenseStateService();
            var viewer = new MainViewModel(workspaceService, previewService, dialogService, userSettings, licenseState);

            _shellViewModel = new WizardShellViewModel(viewer, dialogService, userSettings, _logger, licenseState);
            var window = new MainWindow
            {
                DataContext = _shellViewModel
            };
            this.MainWindow = window;

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();

            // The case-folder check comes first, and the argument is tried as a .pst file only if
            // it isn't a case. Arguments after the first are ignored.
            var casePath = e.Args is { Length: > 0 } ? ResolveCasePath(e.Args[0]) : null;
            if (casePath != null)
            {
                // Not awaited, so OnStartup returns with the window already shown; an exception
                // from this task is not observed here.
                _ = OpenCaseFromCommandLineAsync(casePath);
            }
            else if (e.Args is { Length: > 0 }
                && File.Exists(e.Args[0])
                && e.Args[0].EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
            {
                _shellViewModel.AddPstPaths(new[] { e.Args[0] });
                _ = _shellViewModel.StartProcessingAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure while building the services or showing the window shows the message and
            // ends the app with exit code -1.
            ThemedMessageDialog.ShowError($"PST Viewer Pro+ could not start.\n\n{ex.Message}", "PST Viewer Pro+ startup error");
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Returns true only for exactly one argument equal to --telemetry-install or
    /// --telemetry-uninstall, ignoring case. For example, "--telemetry-install x" has two arguments
    /// and falls through to normal startup.
    /// </summary>
    private bool HandleTelemetryCommand(string[]? args)
    {
        if (args == null || args.Length != 1)
        {
            return false;
        }

        var install = string.Equals(args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase);
        var uninstall = string.Equals(args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase);
        if (!install && !uninstall)
        {
            return false;
        }

        // A failure to open the page is ignored, so shutdown is still requested.
        try
        {
            if (install)
            {
                SelnoToTelemetry.OpenInstallPage();
            }
            else
            {
                SelnoToTelemetry.OpenUninstallPage();
            }
        }
        catch
        {
        }

        Shutdown();
        return true;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger?.Error("UI_UNHANDLED_EXCEPTION", "Dispatcher", e.Exception);
        // Out-of-memory and access-violation errors are logged but left unhandled. Every other
        // exception is marked handled, and the app keeps running.
        if (e.Exception is OutOfMemoryException or AccessViolationException)
        {
            return;
        }

        e.Handled = true;
        // Exchange returns the old value. 0 means this call took the flag and may show the dialog,
        // and 1 means a dialog is already open.
        if (Interlocked.Exchange(ref _handlingUiException, 1) != 0)
        {
            return;
        }

        try
        {
            ThemedMessageDialog.ShowError($"PST Viewer Pro+ recovered from an unexpected error.\n\n{e.Exception.Message}", "Unexpected error");
        }
        catch
        {
        }
        finally
        {
            // The flag is cleared in finally, so a dialog that throws doesn't block dialogs for
            // later errors.
            Interlocked.Exchange(ref _handlingUiException, 0);
        }
    }

    /// <summary>
    /// A thrown object that isn't an Exception is wrapped in one whose message is its string form.
    /// </summary>
    private void OnDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        => _logger?.Error("DOMAIN_UNHANDLED_EXCEPTION", "AppDomain", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        _logger?.Error("TASK_UNOBSERVED_EXCEPTION", "TaskScheduler", e.Exception);
        e.SetObserved();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // A dispose failure is logged and not rethrown, so the handlers below are still
            // detached.
            _shellViewModel?.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.Error("APP_DISPOSE_FAILED", "OnExit", ex);
        }

        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        _logger?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The shell switches to the "Explorer" section only after the case opens without throwing.
    /// </summary>
    private async Task OpenCaseFromCommandLineAsync(string casePath)
    {
        await _shellViewModel!.Viewer.OpenCaseExternalAsync(casePath);
        _shellViewModel.SetNavSection("Explorer");
    }

    /// <summary>
    /// Accepts a folder that contains CaseManifest.json, or the manifest file itself, and returns
    /// the folder in both cases. For example, C:\Cases\A\CaseManifest.json gives C:\Cases\A.
    /// Surrounding quotes are trimmed first, and a path that makes GetFullPath throw gives null.
    /// </summary>
    private static string? ResolveCasePath(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            return null;
        }

        try
        {
            var fullPath = Path.GetFullPath(argument.Trim('"'));
            if (Directory.Exists(fullPath) && File.Exists(Path.Combine(fullPath, "CaseManifest.json")))
            {
                return fullPath;
            }

            if (File.Exists(fullPath) && string.Equals(Path.GetFileName(fullPath), "CaseManifest.json", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetDirectoryName(fullPath);
            }
        }
        catch
        {
        }

        return null;
    }
}
