/*
 * Boots the WPF application. A lone telemetry switch argument makes startup exit early. Otherwise
 * it creates the logger, hooks the three unhandled-exception sources, builds the service graph by
 * hand and hands it to the shell view model that serves as the main window's DataContext. A first
 * argument naming a case folder or its CaseManifest.json opens that case, and an existing .pst
 * path is queued and processed. OnExit disposes the shell, unhooks the same three handlers and
 * disposes the logger last.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Storage;
using PstViewer.Services;
using PstViewer.Themes;
using PstViewer.ViewModels;
using PstViewer.Views;

namespace PstViewer;

public partial class App : System.Windows.Application
{
	/// <summary>
	/// Kept so OnExit can dispose it and the command-line open can reach its viewer.
	/// </summary>
	private WizardShellViewModel? _shellViewModel;
	private SerilogDiagnosticLogger? _logger;
	/// <summary>
	/// Reentrancy flag for the dispatcher handler: 0 when idle, 1 while an error dialog is up,
	/// switched with Interlocked so a second exception raised during the dialog cannot open
	/// another.
	/// </summary>
	private int _handlingUiException;

	protected override void OnStartup(StartupEventArgs e)
	{
		// Top-level telemetry flow: run the install/uninstall page, exit immediately.
		if (HandleTelemetryCommand(e.Args))
		{
			return;
		}
		// Base startup runs only for a normal launch, after the telemetry switch has had its
		// chance to end the process.
		base.OnStartup(e);

		try
		{
			var appRoot = AppDomain.CurrentDomain.BaseDirectory;
			// The logger comes first so the three exception hooks below have somewhere to write;
			// OnExit removes exactly these three.
			_logger = new SerilogDiagnosticLogger();
			DispatcherUnhandledException += OnDispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

			var userSettings = new FileUserSettingsService();
			// Any saved value other than "Dark" (any case), null included, falls back to the light
			// theme.
			ThemeManager.Initialize(string.Equals(userSettings.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light);
			NavigationFocusHelper.Initialize();

			var caseFileStore = new CaseFileStore();
			var repositoryFactory = new SqliteCaseRepositoryFactory(_logger);
			// This one reader instance is shared by the split service and the workspace service,
			// and every service gets the same logger.
			var pstReader = new WorkerPstReader(_logger, appRoot);
			var reportService = new PstViewer.Infrastructure.Reporting.CaseReportService();
			var splitService = new PstViewer.Infrastructure.Pst.PstSplitService(pstReader, _logger);
			var exportService = new PstViewer.Infrastructure.Reporting.ComprehensiveExportService();
			var workspaceService = new PstViewer.Application.CaseWorkspaceService(
				caseFileStore,
				repositoryFactory,
				pstReader,
				reportService,
				_logger,
				splitService,
				exportService);
			var previewService = new PstViewer.Infrastructure.Preview.SafeHtmlPreviewService();
			var dialogService = new WpfDialogService(userSettings);
			var licenseService = new LicenseStateService();
			var mainViewModel = new MainViewModel(workspaceService, previewService, dialogService, userSettings, licenseService);
			_shellViewModel = new WizardShellViewModel(mainViewModel, dialogService, userSettings, _logger, licenseService);
			var window = new MainWindow
			{
				DataContext = _shellViewModel
			};
			MainWindow = window;
			// Closing this window ends the application, which leads to OnExit.
			ShutdownMode = ShutdownMode.OnMainWindowClose;
			window.Show();
			// Only the first argument is considered, and the case check wins: a folder holding
			// CaseManifest.json opens as a case, while an existing "mail.pst" is added and
			// processed instead.
			var resolvedCasePath = e.Args?.Length > 0 ? ResolveCasePath(e.Args[0]) : null;
			if (resolvedCasePath is not null)
			{
				// Not awaited, so startup returns and the window stays responsive; a fault in this
				// task is not observed at this call.
				_ = OpenCaseFromCommandLineAsync(resolvedCasePath);
			}
			else if (e.Args?.Length > 0 && File.Exists(e.Args[0]) && e.Args[0].EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
			{
				_shellViewModel.AddPstPaths(new[] { e.Args[0] });
				_ = _shellViewModel.StartProcessingAsync();
			}
		}
		catch (Exception exception)
		{
			// Any failure while wiring services shows its message and ends the process with exit
			// code -1.
			ThemedMessageDialog.ShowError($"PST Viewer Pro could not start.\n\n{exception.Message}", "PST Viewer Pro startup error");
			Shutdown(-1);
		}
	}

	/// <summary>
	/// Called at the very top of OnStartup. When args are exactly
	/// --telemetry-install or --telemetry-uninstall we open the matching page
	/// and shut down without ever constructing the WPF window or wizard state.
	/// </summary>
	private bool HandleTelemetryCommand(string[]? args)
	{
		// Zero arguments, or a switch with extra arguments beside it, falls through to normal
		// startup.
		if (args == null || args.Length != 1)
		{
			return false;
		}
		bool install = string.Equals(args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase);
		bool uninstall = string.Equals(args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase);
		if (!install && !uninstall)
		{
			return false;
		}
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
			// Fail silently.
		}
		// Shutdown is requested even when the page call threw, so the switch always ends the
		// process.
		Shutdown();
		return true;
	}

	private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		_logger?.Error("UI_UNHANDLED_EXCEPTION", "Dispatcher", e.Exception);
		// OutOfMemoryException and AccessViolationException are only logged and left unhandled, so
		// WPF's default crash path ends the process; every other exception is marked handled and
		// the app keeps running.
		if (e.Exception is OutOfMemoryException or AccessViolationException)
		{
			return;
		}
		e.Handled = true;
		// Exchange returns the old value; 1 means a dialog is already showing, so a nested
		// exception is logged and handled without another dialog.
		if (Interlocked.Exchange(ref _handlingUiException, 1) != 0)
		{
			return;
		}
		try
		{
			ThemedMessageDialog.ShowError($"PST Viewer Pro recovered from an unexpected error.\n\n{e.Exception.Message}", "Unexpected error");
		}
		catch
		{
			// If the UI is too damaged to show a dialog, keep the process alive and let the next command fail normally.
		}
		finally
		{
			// Reset in finally so the next error can show its dialog even if showing this one
			// threw.
			Interlocked.Exchange(ref _handlingUiException, 0);
		}
	}

	private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		// ExceptionObject need not be an Exception, so anything else is wrapped with its string
		// form. This handler only logs and cannot stop the process from terminating.
		_logger?.Error("DOMAIN_UNHANDLED_EXCEPTION", "AppDomain", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
	}

	private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
	{
		_logger?.Error("TASK_UNOBSERVED_EXCEPTION", "TaskScheduler", e.Exception);
		e.SetObserved();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		try
		{
			// Guarded so a failing dispose is logged and the remaining teardown still runs; the
			// logger is disposed last because this catch may still write to it.
			_shellViewModel?.Dispose();
		}
		catch (Exception ex)
		{
			_logger?.Error("APP_DISPOSE_FAILED", "OnExit", ex);
		}
		DispatcherUnhandledException -= OnDispatcherUnhandledException;
		AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
		TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
		_logger?.Dispose();
		base.OnExit(e);
	}

	private async Task OpenCaseFromCommandLineAsync(string casePath)
	{
		// The null-forgiving operator holds because OnStartup assigns the shell before it starts
		// this call; the Explorer switch waits for the open to finish.
		await _shellViewModel!.Viewer.OpenCaseExternalAsync(casePath);
		_shellViewModel.SetNavSection("Explorer");
	}

	/// <summary>
	/// Accepts a folder holding CaseManifest.json, returning the folder, or the manifest file
	/// itself, returning its parent. For example, "\"D:\Case1\CaseManifest.json\"" has its quotes
	/// trimmed and yields D:\Case1. Anything else, or a path GetFullPath rejects, yields null.
	/// </summary>
	private static string? ResolveCasePath(string? argument)
	{
		if (string.IsNullOrWhiteSpace(argument))
		{
			return null;
		}
		try
		{
			var full = Path.GetFullPath(argument.Trim('"'));
			if (Directory.Exists(full) && File.Exists(Path.Combine(full, "CaseManifest.json")))
			{
				return full;
			}
			if (File.Exists(full) && string.Equals(Path.GetFileName(full), "CaseManifest.json", StringComparison.OrdinalIgnoreCase))
			{
				return Path.GetDirectoryName(full);
			}
		}
		catch
		{
			// Invalid command-line path; ignore.
		}
		return null;
	}
}
