/*
 * Drives the wizard shell around the main viewer: it queues PST files picked by the user, turns
 * the queue into a new case plus imports, and exposes navigation, dialogs, theme, web links and
 * licence details for binding. Opening files or a folder records the folder in user settings and
 * adds the files to SelectedPstFiles. StartProcessingAsync then empties the queue, creates a
 * workspace from the first file and imports the rest one at a time through the viewer. Command
 * availability follows the viewer's IsBusy, HasOpenCase and SelectedMessage, so changes to those
 * or to the queue re-raise dependent properties and ask WPF to requery commands. Licence
 * properties read LicenseStateService and refresh on its StateChanged event.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Mvvm;
using PstViewer.Services;
using PstViewer.Themes;
using PstViewer.Views;

namespace PstViewer.ViewModels
{
    public sealed class WizardShellViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogs;
        private readonly IUserSettingsService _settings;
        private readonly IDiagnosticLogger _logger;
        private readonly LicenseStateService _licenseState;
        
        private string _outputBaseFolder;
        private string _licenseKeyInput;
        private string _licenseMessage;
        private bool _isLicenseMessageSuccess;

        /// <summary>
        /// Addresses opened in the default browser by the link commands through OpenUrl.
        /// </summary>
        private const string WebsiteUrl = "https://vendor.example/";
        private const string ProductUrl = "https://vendor.example/software/free-pst-viewer";
        private const string PurchaseUrl = "https://vendor.example/buy/free-pst-viewer";
        private const string HelpUrl = "https://vendor.example/help";
        private const string SupportUrl = "https://vendor.example/support";

        /// <summary>
        /// Starts on Explorer, the same section SetNavSection uses for a blank value.
        /// </summary>
        private string _currentNavSection = "Explorer";
        private int _currentPageIndex = 3;

        /// <summary>
        /// Queue of absolute .pst paths, unique apart from letter case, waiting for
        /// StartProcessingAsync; this class adds to it only through AddPstPaths.
        /// </summary>
        public ObservableCollection<string> SelectedPstFiles { get; } = new ObservableCollection<string>();

        public WizardShellViewModel(MainViewModel viewer, IDialogService dialogs, IUserSettingsService settings, IDiagnosticLogger logger, LicenseStateService licenseState)
        {
            // All five dependencies are required, and a null one throws at once.
            Viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _licenseState = licenseState ?? throw new ArgumentNullException(nameof(licenseState));
            // Starts from the viewer's default; a later change only affects cases created
            // afterwards, through NewCaseRequest.
            _outputBaseFolder = Viewer.DefaultOutputBaseFolder;

            // Commands
            SetNavSectionCommand = new RelayCommand(parameter => SetNavSection(parameter?.ToString()));
            ShowAboutDialogCommand = new RelayCommand(_ => ShowAboutDialog());
            ShowLicenseDialogCommand = new RelayCommand(_ => ShowLicenseDialog());
            ShowGuideDialogCommand = new RelayCommand(_ => ShowGuideDialog());
            ToggleThemeCommand = new RelayCommand(_ => ToggleTheme());

            // Both open commands are disabled while the viewer is busy; the handlers below call
            // InvalidateRequerySuggested so these predicates are evaluated again.
            OpenPstCommand = new AsyncRelayCommand(_ => OpenPstAndProcessAsync(), _ => !Viewer.IsBusy);
            OpenPstFolderCommand = new AsyncRelayCommand(_ => OpenFolderAndProcessAsync(), _ => !Viewer.IsBusy);
            ShowExportDialogCommand = new RelayCommand(_ => ShowExportDialog(), _ => Viewer.HasOpenCase && !Viewer.IsBusy);
            ShowAdvancedSearchDialogCommand = new RelayCommand(_ => ShowAdvancedSearchDialog(), _ => Viewer.HasOpenCase && !Viewer.IsBusy);
            // Printing needs a selected message as well as an idle viewer.
            PrintMessageCommand = new RelayCommand(_ => PrintCurrentMessage(), _ => Viewer.SelectedMessage != null && !Viewer.IsBusy);
            // Activation has no CanExecute predicate, so it stays available while the viewer is
            // busy.
            ActivateLicenseCommand = new AsyncRelayCommand(_ => ActivateLicenseAsync());
            
            OpenWebsiteCommand = new RelayCommand(_ => OpenUrl(WebsiteUrl));
            OpenProductCommand = new RelayCommand(_ => OpenUrl(ProductUrl));
            OpenPurchaseCommand = new RelayCommand(_ => OpenUrl(PurchaseUrl));
            // The same command instance is exposed under a second binding name.
            BuyOnlineCommand = OpenPurchaseCommand;
            OpenHelpWebsiteCommand = new RelayCommand(_ => OpenUrl(HelpUrl));
            OpenSupportCommand = new RelayCommand(_ => OpenUrl(SupportUrl));

            // Theme commands
            SetLightThemeCommand = Viewer.SetLightThemeCommand;
            SetDarkThemeCommand = Viewer.SetDarkThemeCommand;

            // Queue changes alter the count, size text and empty flag, and can change which
            // commands may run.
            SelectedPstFiles.CollectionChanged += (s, e) =>
            {
                RaisePropertyChanged(nameof(TotalPstCount));
                RaisePropertyChanged(nameof(TotalPstSizeText));
                RaisePropertyChanged(nameof(IsQueueEmpty));
                CommandManager.InvalidateRequerySuggested();
            };

            Viewer.PropertyChanged += Viewer_PropertyChanged;
            _licenseState.StateChanged += LicenseState_StateChanged;
            // Started without awaiting so construction isn't blocked; ValidateStoredLicenseAsync
            // catches and logs its own exceptions.
            _ = ValidateStoredLicenseAsync();
        }

        public MainViewModel Viewer { get; }

        public string AppName => "PST Viewer Pro+";
        public string Edition => "Professional PST & OST Mailbox Review & Export Edition";

        public string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version is null ? "3.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// The year is read from the clock each time the property is read.
        /// </summary>
        public string Copyright => $"Copyright © {DateTime.Now.Year} PST Viewer Pro+. All rights reserved.";

        public string OutputBaseFolder
        {
            get => _outputBaseFolder;
            set => SetProperty(ref _outputBaseFolder, value);
        }

        public int CurrentPageIndex
        {
            get => _currentPageIndex;
            set => SetProperty(ref _currentPageIndex, value);
        }

        public string CurrentNavSection
        {
            get => _currentNavSection;
            set
            {
                // The four Is...NavSelected flags derive from this value, so they are raised only
                // when it actually changes.
                if (SetProperty(ref _currentNavSection, value))
                {
                    RaisePropertyChanged(nameof(IsExplorerNavSelected));
                    RaisePropertyChanged(nameof(IsAttachmentsNavSelected));
                    RaisePropertyChanged(nameof(IsSplitNavSelected));
                    RaisePropertyChanged(nameof(IsReportsNavSelected));
                }
            }
        }

        /// <summary>
        /// Comparisons ignore case, so a CommandParameter of "explorer" selects the same section.
        /// </summary>
        public bool IsExplorerNavSelected => string.Equals(CurrentNavSection, "Explorer", StringComparison.OrdinalIgnoreCase);
        public bool IsAttachmentsNavSelected => string.Equals(CurrentNavSection, "Attachments", StringComparison.OrdinalIgnoreCase);
        public bool IsSplitNavSelected => string.Equals(CurrentNavSection, "Split", StringComparison.OrdinalIgnoreCase);
        public bool IsReportsNavSelected => string.Equals(CurrentNavSection, "Reports", StringComparison.OrdinalIgnoreCase);

        public int TotalPstCount
        {
            get
            {
                // Once a case is open with counted sources, the case's own count wins over the
                // queue, which StartProcessingAsync will have emptied by then.
                if (Viewer.HasOpenCase && Viewer.Statistics != null && Viewer.Statistics.SourceCount > 0)
                {
                    return Viewer.Statistics.SourceCount;
                }
                return SelectedPstFiles.Count;
            }
        }

        public string TotalPstSizeText
        {
            get
            {
                long total = 0;
                // Sums the sizes of queued files still on disk, with missing or unreadable files
                // counting as zero, e.g. 1,048,576 and 524,288 bytes give 1.5 MB.
                foreach (var file in SelectedPstFiles)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            total += new FileInfo(file).Length;
                        }
                    }
                    catch { }
                }
                if (total > 0) return FormatBytes(total);
                // With nothing queued, the text names the open mailbox instead of a size.
                if (Viewer.HasOpenCase) return "Active Mailbox";
                return "0 B queued";
            }
        }

        public bool IsQueueEmpty => SelectedPstFiles.Count == 0;

        public ICommand SetNavSectionCommand { get; }
        public ICommand ShowAboutDialogCommand { get; }
        public ICommand ShowLicenseDialogCommand { get; }
        public ICommand ShowGuideDialogCommand { get; }
        public ICommand ToggleThemeCommand { get; }

        public ICommand OpenPstCommand { get; }
        public ICommand OpenPstFolderCommand { get; }
        public ICommand ShowExportDialogCommand { get; }
        public ICommand ShowAdvancedSearchDialogCommand { get; }
        public ICommand PrintMessageCommand { get; }
        public ICommand ActivateLicenseCommand { get; }

        public ICommand OpenWebsiteCommand { get; }
        public ICommand OpenProductCommand { get; }
        public ICommand OpenPurchaseCommand { get; }
        public ICommand BuyOnlineCommand { get; }
        public ICommand OpenHelpWebsiteCommand { get; }
        public ICommand OpenSupportCommand { get; }
        public ICommand SetLightThemeCommand { get; }
        public ICommand SetDarkThemeCommand { get; }

        public bool IsLicenseActivated => _licenseState.IsActivated;
        public string LicenseStatus
        {
            get
            {
                // When enforcement is off, this text replaces the activation state.
                if (!_licenseState.IsEnforcementEnabled) return "Licence enforcement disabled in Debug";
                return IsLicenseActivated ? "Activated" : "Not activated";
            }
        }
        /// <summary>
        /// A dash stands in for any detail missing because there is no activation.
        /// </summary>
        public string LicensedTo => _licenseState.Activation?.LicenseName ?? "-";
        public string LicenseType => _licenseState.Activation?.LicenseType ?? "-";
        public string ValidUntil
        {
            get
            {
                if (_licenseState.Activation != null)
                {
                    // An activation without an expiry date counts as a lifetime licence, and the
                    // date is shown in local time as day-month-year.
                    var exp = _licenseState.Activation.ExpiresAt?.ToLocalTime().ToString("dd-MM-yyyy");
                    return exp ?? "Lifetime";
                }
                return "-";
            }
        }
        public string DevicesUsed
        {
            get
            {
                if (_licenseState.Activation != null)
                {
                    // Activations used over the device limit, e.g. "2 / 3".
                    return $"{_licenseState.Activation.ActivationCount} / {_licenseState.Activation.DeviceLimit}";
                }
                return "-";
            }
        }
        public string MaskedLicenseKey
        {
            get
            {
                if (_licenseState.Activation != null && !string.IsNullOrWhiteSpace(_licenseState.Activation.LicenseKey))
                {
                    // One bullet per key character, so the key's length is visible but none of its
                    // characters.
                    return new string('•', _licenseState.Activation.LicenseKey.Length);
                }
                return string.Empty;
            }
        }

        public string LicenseKeyInput
        {
            get => _licenseKeyInput;
            set => SetProperty(ref _licenseKeyInput, value);
        }

        public string LicenseMessage
        {
            get => _licenseMessage;
            // HasLicenseMessage depends on this text, so it is raised together with it.
            private set { if (SetProperty(ref _licenseMessage, value)) RaisePropertyChanged(nameof(HasLicenseMessage)); }
        }

        public bool IsLicenseMessageSuccess
        {
            get => _isLicenseMessageSuccess;
            private set => SetProperty(ref _isLicenseMessageSuccess, value);
        }

        public bool HasLicenseMessage => !string.IsNullOrWhiteSpace(LicenseMessage);

        public void SetNavSection(string section)
        {
            // A null or blank parameter, e.g. from a command with no CommandParameter, falls back
            // to Explorer.
            if (string.IsNullOrWhiteSpace(section)) section = "Explorer";
            CurrentNavSection = section;
            // The shell's sections sit on the main window's second tab, which is brought forward.
            Viewer.SelectedSectionIndex = 1;
        }

        /// <summary>
        /// Opens the file picker at the last used folder, else Downloads, else the output folder. A
        /// cancelled or empty pick stops here; otherwise the first file's folder is remembered and
        /// processing starts.
        /// </summary>
        public async Task OpenPstAndProcessAsync()
        {
            string initialDirectory = _settings.LastSelectedLocation;
            if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            {
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                initialDirectory = Directory.Exists(downloads) ? downloads : OutputBaseFolder;
            }

            var paths = _dialogs.PickPstFiles(initialDirectory);
            if (paths == null || paths.Length == 0) return;

            try
            {
                // Remembering the folder is best effort: an error here is swallowed and the files
                // are still queued.
                string? directory = Path.GetDirectoryName(paths[0]);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                {
                    _settings.LastSelectedLocation = directory;
                    _settings.LastPstFolder = directory;
                    _settings.Save();
                }
            }
            catch { }

            AddPstPaths(paths);
            await StartProcessingAsync();
        }

        /// <summary>
        /// Searches the chosen folder and all its subfolders for *.pst; a read error or an empty
        /// result is reported in a dialog and ends the operation without touching the queue.
        /// </summary>
        public async Task OpenFolderAndProcessAsync()
        {
            string initialDirectory = _settings.LastSelectedLocation;
            if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            {
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                initialDirectory = Directory.Exists(downloads) ? downloads : OutputBaseFolder;
            }

            string folder = _dialogs.PickFolder("Select any folder to scan for PST files", initialDirectory);
            if (string.IsNullOrWhiteSpace(folder)) return;

            // The folder is remembered even if the search below fails or finds nothing.
            _settings.LastSelectedLocation = folder;
            _settings.LastPstFolder = folder;
            _settings.Save();

            string[] files;
            try
            {
                files = Directory.GetFiles(folder, "*.pst", SearchOption.AllDirectories);
            }
            catch (Exception exception)
            {
                _dialogs.ShowError($"PST Viewer Pro+ could not read the selected folder: {exception.Message}", "Add PST folder");
                return;
            }

            if (files.Length == 0)
            {
                _dialogs.ShowInfo("The selected folder and its subfolders do not contain any .pst files.", "Add PST folder");
                return;
            }

            AddPstPaths(files);
            await StartProcessingAsync();
        }

        /// <summary>
        /// Keeps only existing files ending in .pst and adds each full path once, comparing without
        /// regard to case; a null sequence adds nothing.
        /// </summary>
        public void AddPstPaths(System.Collections.Generic.IEnumerable<string> paths)
        {
            foreach (var path in paths ?? Array.Empty<string>())
            {
                if (File.Exists(path) && path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                {
                    string full = Path.GetFullPath(path);
                    if (!SelectedPstFiles.Any(existing => string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)))
                    {
                        SelectedPstFiles.Add(full);
                    }
                }
            }

            // Remembers the folder of the queue's first entry, which may be a file queued earlier
            // rather than one just added.
            if (SelectedPstFiles.Count > 0)
            {
                try
                {
                    string? dir = Path.GetDirectoryName(SelectedPstFiles[0]);
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    {
                        _settings.LastSelectedLocation = dir;
                        _settings.LastPstFolder = dir;
                        _settings.Save();
                    }
                }
                catch { }
            }
        }

        public async Task StartProcessingAsync()
        {
            if (SelectedPstFiles.Count == 0) return;

            // The run takes the queue and empties it, so later changes to it during the awaits do
            // not affect this run and a later open starts from the files it adds.
            var paths = SelectedPstFiles.ToList();
            SelectedPstFiles.Clear();
            // The first file names the case and seeds the workspace, e.g. C:\Mail\Inbox.pst gives
            // the case name Inbox and a description naming Inbox.pst.
            string firstPath = paths.First();
            string caseName = Path.GetFileNameWithoutExtension(firstPath);
            // The reference comes from local time to the second, so two runs within the same
            // second get the same reference.
            var request = new NewCaseRequest
            {
                Reference = $"PST-{DateTime.Now:yyyyMMdd-HHmmss}",
                Name = string.IsNullOrWhiteSpace(caseName) ? "PST Review" : caseName,
                Owner = Environment.UserName,
                Description = $"Offline mailbox review for {Path.GetFileName(firstPath)}",
                OutputBaseFolder = OutputBaseFolder
            };

            // Progress is passed as position and total: the first file is 1 of N, and the file at
            // index i is i + 1 of N.
            bool success = await Viewer.CreateWorkspaceFromWizardAsync(request, firstPath, 1, paths.Count);
            if (success)
            {
                for (int i = 1; i < paths.Count; i++)
                {
                    success = await Viewer.ImportPstFromWizardAsync(paths[i], i + 1, paths.Count);
                    // The first failed import skips the remaining files; the queue was already
                    // cleared, so those files are not retried.
                    if (!success)
                    {
                        break;
                    }
                }
            }

            // Standard reports and the switch to Explorer happen only when the workspace and every
            // import succeeded.
            if (success)
            {
                await Viewer.EnsureStandardCaseReportsAsync();
                SetNavSection("Explorer");
            }
        }

        public void ShowExportDialog()
        {
            // Modal and owned by the main window; the dialog's view model gets the viewer, its
            // current workspace and the dialog service.
            var dialog = new ExportDialog
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = new ExportDialogViewModel(Viewer, Viewer.Workspace, _dialogs)
            };
            dialog.ShowDialog();
        }

        public void ShowAdvancedSearchDialog()
        {
            var dialog = new AdvancedSearchDialog
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = new AdvancedSearchViewModel(
                    Viewer,
                    Viewer.Workspace,
                    _dialogs,
                    msg =>
                    {
                        // The first callback switches the shell to the Explorer section.
                        SetNavSection("Explorer");
                    },
                    pstPath =>
                    {
                        // The second callback queues the given PST and starts processing without
                        // awaiting, so the dialog isn't held up by the import.
                        AddPstPaths(new[] { pstPath });
                        _ = StartProcessingAsync();
                    })
            };
            dialog.ShowDialog();
        }

        public void PrintCurrentMessage()
        {
            // Printing goes through a fresh export view model's PrintNow without showing the
            // export dialog.
            var exportVm = new ExportDialogViewModel(Viewer, Viewer.Workspace, _dialogs);
            exportVm.PrintNow();
        }

        public void ShowAboutDialog()
        {
            var dialog = new AboutDialog
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        public void ShowLicenseDialog()
        {
            // The dialog binds straight to this view model, so key input, messages and licence
            // details all come from here.
            var dialog = new ActivateLicenseDialog
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = this
            };
            dialog.ShowDialog();
        }

        public void ShowGuideDialog()
        {
            var dialog = new UserGuideDialog
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }

        public void ToggleTheme()
        {
            // Runs the viewer's own theme commands, then raises the two theme flags from this
            // object as well.
            if (Viewer.IsDarkTheme)
            {
                Viewer.SetLightThemeCommand.Execute(null);
            }
            else
            {
                Viewer.SetDarkThemeCommand.Execute(null);
            }
            RaisePropertyChanged("IsLightTheme");
            RaisePropertyChanged("IsDarkTheme");
        }

        private async Task ValidateStoredLicenseAsync()
        {
            try
            {
                // Exceptions are logged as warnings instead of reaching the unawaited call in the
                // constructor.
                await _licenseState.ValidateStoredActivationAsync();
            }
            catch (Exception ex)
            {
                _logger?.Warning("LICENSE_VALIDATION_FAILED", "WizardShell", ex.Message, null, null);
            }
        }

        /// <summary>
        /// Rejects a blank key, otherwise trims it and reports the outcome through LicenseMessage
        /// and IsLicenseMessageSuccess. The input is cleared only on success, and a failure without
        /// a message from the service shows a generic text.
        /// </summary>
        private async Task ActivateLicenseAsync()
        {
            if (string.IsNullOrWhiteSpace(LicenseKeyInput))
            {
                LicenseMessage = "Enter an activation key.";
                IsLicenseMessageSuccess = false;
                return;
            }

            try
            {
                var result = await _licenseState.ActivateAsync(LicenseKeyInput.Trim());
                // Success needs both the flag and an activation record.
                if (result.Success && result.Activation != null)
                {
                    LicenseMessage = "Licence activated successfully.";
                    IsLicenseMessageSuccess = true;
                    LicenseKeyInput = string.Empty;
                }
                else
                {
                    LicenseMessage = result.Message ?? "Invalid activation key.";
                    IsLicenseMessageSuccess = false;
                }
            }
            catch (Exception ex)
            {
                LicenseMessage = "Activation failed: " + ex.Message;
                IsLicenseMessageSuccess = false;
            }
        }

        /// <summary>
        /// Every licence display property reads the licence state, so all of them are refreshed
        /// together.
        /// </summary>
        private void LicenseState_StateChanged(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsLicenseActivated));
            RaisePropertyChanged(nameof(LicenseStatus));
            RaisePropertyChanged(nameof(LicensedTo));
            RaisePropertyChanged(nameof(LicenseType));
            RaisePropertyChanged(nameof(ValidUntil));
            RaisePropertyChanged(nameof(DevicesUsed));
            RaisePropertyChanged(nameof(MaskedLicenseKey));
        }

        private void Viewer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these viewer properties affect the count, the size text and the command
            // predicates here.
            if (e.PropertyName == nameof(MainViewModel.IsBusy) ||
                e.PropertyName == nameof(MainViewModel.HasOpenCase) ||
                e.PropertyName == nameof(MainViewModel.Statistics) ||
                e.PropertyName == nameof(MainViewModel.SelectedMessage))
            {
                RaisePropertyChanged(nameof(TotalPstCount));
                RaisePropertyChanged(nameof(TotalPstSizeText));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the system open the address with its default handler;
                // failures are ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches TB, and shows up to
        /// two decimals, e.g. 1536 gives 1.5 KB and 0 gives 0 B.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double len = bytes;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        public override void Dispose()
        {
            // Handlers are removed before the viewer is disposed so later events can't reach this
            // instance; the viewer is disposed here along with the shell.
            Viewer.PropertyChanged -= Viewer_PropertyChanged;
            _licenseState.StateChanged -= LicenseState_StateChanged;
            Viewer.Dispose();
            base.Dispose();
        }
    }
}
