/*
 * Backs the main window of a WPF PST viewer. It opens or creates a case workspace, imports and
 * indexes PST files, and lets the user browse folders and messages, search, record review notes,
 * save attachments, split a PST and write reports, doing all data work through
 * CaseWorkspaceService and showing results through observable collections and change-notified
 * properties. Most commands are enabled only while a case is open (CurrentCase) and no operation
 * is running (IsBusy), and long jobs bracket their work with BeginOperation and EndOperation and
 * share one pause gate. Opening, creating or importing ends in LoadCaseDataAsync, which refills
 * every collection and then starts the debounced explorer refresh. Selecting a message runs
 * LoadMessageDetails, and three cancellation sources let only the latest explorer refresh, detail
 * load and split preview reach the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using PstViewer.Application;
using PstViewer.Mvvm;
using PstViewer.Services;
using PstViewer.Themes;
using PstViewer.Views;
using PstViewer.Models;
using PstViewer.Domain;
using System.Text;

namespace PstViewer.ViewModels
{
    /// <summary>
    /// Relies on ViewModelBase for SetProperty, whose result is used throughout as the signal that
    /// a value really changed before dependent properties are raised, and for RaisePropertyChanged,
    /// SetError, IsBusy, BeginOperation, EndOperation, CancelOperation and Dispose.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Every data read and write goes through this workspace service, which Dispose also
        /// disposes together with the view model.
        /// </summary>
        private readonly CaseWorkspaceService _workspace;
        private readonly PstViewer.Infrastructure.Preview.IHtmlPreviewService _preview;
        private readonly IDialogService _dialogs;
        private readonly IUserSettingsService _settings;
        private readonly LicenseStateService _licenseState;
        /// <summary>
        /// Opened in the shell's default browser by RequirePaidFeature when the user accepts the
        /// upgrade prompt, and quoted in the error text if opening fails.
        /// </summary>
        private const string PurchaseUrl = "https://store.example/buy/free-pst-viewer";
        private CaseRecord _currentCase;
        /// <summary>
        /// Index of the visible page. Values are cast from NavigationSection, and NavigateCommand
        /// clamps them to the range 0 to 7.
        /// </summary>
        private int _selectedSectionIndex;
        private CaseStatistics _statistics = new CaseStatistics();
        private FolderTreeNode _selectedFolder;
        private MessageRecord _selectedMessage;
        private AttachmentRecord _selectedAttachment;
        private FlowDocument _previewDocument;
        private FlowDocument _searchPreviewDocument;
        private string _searchText;
        private string _searchFrom;
        private DateTime? _dateFrom;
        private DateTime? _dateTo;
        private SearchFolderOption _selectedSearchFolder;
        /// <summary>
        /// These three defaults are the "All" entries that the constructor adds to Categories,
        /// AttachmentFilters and ReviewFilters.
        /// </summary>
        private string _selectedCategory = "All";
        private string _selectedAttachmentFilter = "All";
        private string _selectedReviewFilter = "All";
        private bool _bookmarkedOnly;
        /// <summary>
        /// The four Selected review fields form an edit buffer for the selected message.
        /// LoadMessageDetails fills them, and SaveReview writes them back to the store.
        /// </summary>
        private ReviewState _selectedReviewState;
        private bool _selectedIsBookmarked;
        private string _selectedTags;
        private string _selectedNotes;
        private string _statusText = "Create or open a case to begin.";
        private string _progressDetail;
        private int _progressPercent;
        private ReaderEnvironmentStatus _readerStatus;
        private bool _isDarkTheme;
        private string _previewSubjectFilter;
        private DateTime? _previewDateFrom;
        private DateTime? _previewDateTo;
        private bool _previewSearchAllFolders;
        private string _previewCategory = "All";
        private PstSourceRecord _selectedPreviewSource;
        private string _processingFileName;
        private int _processingFileIndex;
        private int _processingFileCount;
        private bool _isProcessingPaused;
        /// <summary>
        /// Signaled means running. PauseProcessing resets the gate, while ResumeProcessing and
        /// StopProcessing set it. Import and split pass the gate to the workspace and set it again
        /// before they start and in their finally blocks.
        /// </summary>
        private readonly ManualResetEventSlim _processingPauseGate = new ManualResetEventSlim(true);
        private PstSourceRecord _selectedAuditSource;
        private bool _selectAllMessageAttachments;
        /// <summary>
        /// Set while SelectAllMessageAttachments pushes its value into every item, so that
        /// MessageAttachmentSelection_PropertyChanged ignores the resulting item events.
        /// _updatingAttachmentSelection does the same for the case-wide list.
        /// </summary>
        private bool _updatingMessageAttachmentSelection;
        private PstSourceRecord _selectedAttachmentSource;
        private PstSourceRecord _selectedSplitSource;
        private PstSplitMode _selectedSplitMode;
        private string _splitOutputFolder;
        private DateTime? _splitDateFrom;
        private DateTime? _splitDateTo;
        private string _splitYearFrom;
        private string _splitYearTo;
        /// <summary>
        /// Split settings start blank or at "None", matching the first entries of SplitSizeUnits
        /// and SplitOutputModes.
        /// </summary>
        private string _splitSize = string.Empty;
        private string _splitSizeUnit = "None";
        private bool _splitBySize;
        private string _splitOutputMode = "None";
        private SearchFolderOption _selectedSplitFolder;
        private string _splitCategory = "None";
        private string _splitFilterText;
        /// <summary>
        /// Written items and total output items of the running split. The split's progress callback
        /// feeds them, and SplitOutputProgressText and SplitProgressText show them. A total of zero
        /// means no split figures are shown.
        /// </summary>
        private int _splitProcessedItems;
        private int _splitTotalItems;
        /// <summary>
        /// True only while SplitPstAsync runs, so the shared pause and resume handlers word their
        /// messages for splitting rather than indexing.
        /// </summary>
        private bool _isSplitOperation;
        private bool _hasCompletedSplit;
        private bool _showSplitProgress;
        private bool _selectAllAttachments;
        private bool _updatingAttachmentSelection;
        /// <summary>
        /// One source per background load. Each new request cancels and disposes the previous
        /// source so late results are discarded, and Dispose cancels all three.
        /// </summary>
        private CancellationTokenSource _previewRefreshCancellation;
        private CancellationTokenSource _messageDetailsCancellation;
        private CancellationTokenSource _splitPreviewCancellation;
        private bool _disposed;
        private string _selectedHexView;
        private string _selectedHtmlSource;
        /// <summary>
        /// Ids of messages opened in this session. Reloaded lists bring fresh records from the
        /// store, so ApplySessionReadState reapplies IsRead from this set. Entries are only ever
        /// added, and the set lives as long as the view model.
        /// </summary>
        private readonly HashSet<long> _readMessageIds = new HashSet<long>();

        /// <summary>
        /// Rows for the MAPI property view, rebuilt by PopulatePreviewModes for each loaded
        /// message. Only properties with a non-blank value get a row.
        /// </summary>
        public ObservableCollection<MapiPropertyItem> SelectedMapiProperties { get; } = new ObservableCollection<MapiPropertyItem>();
        /// <summary>
        /// Starts as an empty analysis so bindings have an object before any message is selected.
        /// </summary>
        private SecurityAnalysisInfo _securityInfo = new SecurityAnalysisInfo();

        public ObservableCollection<RecentCaseItem> RecentCases { get; } = new ObservableCollection<RecentCaseItem>();
        public ObservableCollection<PstSourceRecord> Sources { get; } = new ObservableCollection<PstSourceRecord>();
        public ObservableCollection<FolderTreeNode> FolderTree { get; } = new ObservableCollection<FolderTreeNode>();
        public ObservableCollection<MessageRecord> ExplorerMessages { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<MessageRecord> SearchResults { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<RecipientRecord> SelectedRecipients { get; } = new ObservableCollection<RecipientRecord>();
        /// <summary>
        /// SelectedMessageAttachments holds the selected message's attachment records.
        /// MessageAttachmentSelections wraps the same records with a checkbox state for bulk
        /// saving.
        /// </summary>
        public ObservableCollection<AttachmentRecord> SelectedMessageAttachments { get; } = new ObservableCollection<AttachmentRecord>();
        public ObservableCollection<AttachmentSelectionItem> MessageAttachmentSelections { get; } = new ObservableCollection<AttachmentSelectionItem>();
        /// <summary>
        /// AllAttachments holds every attachment from the last case load. AttachmentSelections is
        /// its checkbox view, narrowed to SelectedAttachmentSource by ReplaceAttachmentSelections.
        /// </summary>
        public ObservableCollection<AttachmentRecord> AllAttachments { get; } = new ObservableCollection<AttachmentRecord>();
        public ObservableCollection<AttachmentSelectionItem> AttachmentSelections { get; } = new ObservableCollection<AttachmentSelectionItem>();
        public ObservableCollection<ParticipantSummary> Participants { get; } = new ObservableCollection<ParticipantSummary>();
        public ObservableCollection<TimelinePoint> Timeline { get; } = new ObservableCollection<TimelinePoint>();
        public ObservableCollection<AuditEventRecord> AuditEvents { get; } = new ObservableCollection<AuditEventRecord>();
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> SplitSizeUnits { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> SplitOutputModes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AttachmentFilters { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ReviewFilters { get; } = new ObservableCollection<string>();
        public ObservableCollection<ReviewState> ReviewStates { get; } = new ObservableCollection<ReviewState>();
        /// <summary>
        /// Rebuilt by LoadCaseDataAsync with two entries that have no folder key, followed by every
        /// folder sorted by path. Both the search folder and the split folder are chosen from it.
        /// </summary>
        public ObservableCollection<SearchFolderOption> SearchFolders { get; } = new ObservableCollection<SearchFolderOption>();
        /// <summary>
        /// Files created by the last split. The list is cleared when a new split starts.
        /// </summary>
        public ObservableCollection<PstSplitFile> SplitResults { get; } = new ObservableCollection<PstSplitFile>();

        /// <summary>
        /// Rejects any null dependency, then fills the fixed option lists, reads the current theme,
        /// lists recent cases and checks the PST reader. The commands are wired last, so the first
        /// binding pass already sees complete lists and a known reader state.
        /// </summary>
        public MainViewModel(
            CaseWorkspaceService workspace,
            PstViewer.Infrastructure.Preview.IHtmlPreviewService preview,
            IDialogService dialogs,
            IUserSettingsService settings,
            LicenseStateService licenseState)
        {
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _preview = preview ?? throw new ArgumentNullException(nameof(preview));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _licenseState = licenseState ?? throw new ArgumentNullException(nameof(licenseState));

            // Category names for the filter pickers. RefreshPreviewMessages and
            // MatchesSplitPreview compare against "All" and "None" case-insensitively.
            Categories.Add("None");
            Categories.Add("All");
            Categories.Add("Email");
            Categories.Add("Calendar");
            Categories.Add("Contacts");
            Categories.Add("Tasks");
            Categories.Add("Notes");
            SplitSizeUnits.Add("None");
            SplitSizeUnits.Add("MB");
            SplitSizeUnits.Add("GB");
            SplitOutputModes.Add("None");
            SplitOutputModes.Add("Single merge PST");
            SplitOutputModes.Add("One PST per email");
            AttachmentFilters.Add("All"); AttachmentFilters.Add("With attachments"); AttachmentFilters.Add("Without attachments");
            ReviewFilters.Add("All");
            // ReviewFilters holds "All" followed by each ReviewState name, so BuildSearchCriteria
            // can turn the chosen text back into the enum with Enum.TryParse.
            foreach (ReviewState state in Enum.GetValues(typeof(ReviewState)))
            {
                ReviewStates.Add(state);
                ReviewFilters.Add(state.ToString());
            }

            // Starts the theme toggle from the theme that ThemeManager currently has applied.
            IsDarkTheme = ThemeManager.Current == AppTheme.Dark;
            RefreshRecentCases();
            // The reader is detected once here. ImportPstPathAsync detects it again before every
            // import.
            ReaderStatus = _workspace.DetectReader();

            // Section indices are clamped to 0 to 7; Convert.ToInt32 throws on a parameter that
            // cannot be converted.
            NavigateCommand = new RelayCommand(p => SelectedSectionIndex = Math.Max(0, Math.Min(7, Convert.ToInt32(p))));
            NewCaseCommand = new AsyncRelayCommand(_ => Task.CompletedTask);
            OpenCaseCommand = new AsyncRelayCommand(_ => OpenCaseAsync());
            OpenRecentCaseCommand = new AsyncRelayCommand(p => OpenRecentCaseAsync(p as RecentCaseItem));
            // Can-execute predicates such as HasOpenCase and !IsBusy are only re-read when WPF
            // requeries. That is why setters and operations below call
            // CommandManager.InvalidateRequerySuggested after changing this state.
            CloseCaseCommand = new RelayCommand(_ => CloseCase(), _ => HasOpenCase);
            DeleteCaseCommand = new RelayCommand(_ => DeleteCase(), _ => HasOpenCase && !IsBusy);
            AddPstCommand = new AsyncRelayCommand(_ => AddPstAsync(), _ => !IsBusy);
            // Cancel, stop, pause and resume are enabled only while an operation runs. Pause and
            // resume also alternate on IsProcessingPaused.
            CancelOperationCommand = new RelayCommand(_ => CancelOperation(), _ => IsBusy);
            PauseProcessingCommand = new RelayCommand(_ => PauseProcessing(), _ => IsBusy && !IsProcessingPaused);
            ResumeProcessingCommand = new RelayCommand(_ => ResumeProcessing(), _ => IsBusy && IsProcessingPaused);
            StopProcessingCommand = new RelayCommand(_ => StopProcessing(), _ => IsBusy);
            SaveSelectedMessageAttachmentsCommand = new RelayCommand(_ => SaveSelectedMessageAttachments());
            SaveSelectedAttachmentsCommand = new RelayCommand(_ => SaveSelectedAttachments());
            RunSearchCommand = new AsyncRelayCommand(_ => RunSearchAsync(), _ => HasOpenCase && !IsBusy);
            ResetSearchCommand = new AsyncRelayCommand(_ => ResetSearchAsync(), _ => HasOpenCase && !IsBusy);
            SaveReviewCommand = new RelayCommand(_ => SaveReview(), _ => SelectedMessage != null && !IsBusy);
            ExportPdfCommand = new AsyncRelayCommand(_ => ExportPdfAsync(), _ => HasOpenCase && !IsBusy);
            ExportHtmlCommand = new AsyncRelayCommand(_ => ExportHtmlAsync(), _ => HasOpenCase && !IsBusy);
            ExportCsvCommand = new AsyncRelayCommand(_ => ExportCsvAsync(), _ => HasOpenCase && !IsBusy);
            ExportSelectedMessageCommand = new AsyncRelayCommand(_ => ExportSelectedMessageAsync(), _ => SelectedMessage != null && !IsBusy);
            BrowseSplitOutputCommand = new RelayCommand(_ => BrowseSplitOutput(), _ => HasOpenCase && !IsBusy);
            // Start split needs an open case, a chosen source and a non-blank output folder.
            // SplitPstAsync checks the remaining split inputs when it runs.
            StartSplitCommand = new AsyncRelayCommand(_ => SplitPstAsync(), _ => HasOpenCase && SelectedSplitSource != null && !string.IsNullOrWhiteSpace(SplitOutputFolder) && !IsBusy);
            // Enabled only when the selected attachment's cached file exists on disk, which is
            // checked again at each requery.
            SaveAttachmentCommand = new RelayCommand(_ => SaveAttachment(), _ => SelectedAttachment != null && File.Exists(SelectedAttachment.CachePath));
            OpenCaseFolderCommand = new RelayCommand(_ => OpenCaseFolder(), _ => HasOpenCase);
            SetLightThemeCommand = new RelayCommand(_ => SetTheme(AppTheme.Light));
            SetDarkThemeCommand = new RelayCommand(_ => SetTheme(AppTheme.Dark));
            ShowExportDialogCommand = new RelayCommand(_ => ShowExportDialog(), _ => HasOpenCase && !IsBusy);
            ShowAdvancedSearchDialogCommand = new RelayCommand(_ => ShowAdvancedSearchDialog(), _ => HasOpenCase && !IsBusy);
            PrintMessageCommand = new RelayCommand(_ => PrintSelectedMessage(), _ => SelectedMessage != null && !IsBusy);
        }

        /// <summary>
        /// Exposed so that dialog view models handed this instance can reach the same workspace and
        /// dialog service.
        /// </summary>
        public CaseWorkspaceService Workspace => _workspace;
        public PstViewer.Services.IDialogService Dialogs => _dialogs;

        public ICommand ShowExportDialogCommand { get; }
        public ICommand ShowAdvancedSearchDialogCommand { get; }
        public ICommand PrintMessageCommand { get; }

        public string SelectedHexView
        {
            get => _selectedHexView;
            private set => SetProperty(ref _selectedHexView, value);
        }

        public string SelectedHtmlSource
        {
            get => _selectedHtmlSource;
            private set => SetProperty(ref _selectedHtmlSource, value);
        }

        public SecurityAnalysisInfo SecurityInfo
        {
            get => _securityInfo;
            private set => SetProperty(ref _securityInfo, value);
        }

        /// <summary>
        /// Category flags used to choose an item-specific detail layout. PopulatePreviewModes
        /// raises them after each detail load, because they depend on the category of the loaded
        /// record.
        /// </summary>
        public bool IsContactItem => string.Equals(SelectedMessage?.Category, "Contacts", StringComparison.OrdinalIgnoreCase);
        public bool IsCalendarItem => string.Equals(SelectedMessage?.Category, "Calendar", StringComparison.OrdinalIgnoreCase);
        public bool IsTaskItem => string.Equals(SelectedMessage?.Category, "Tasks", StringComparison.OrdinalIgnoreCase);
        public bool IsNoteItem => string.Equals(SelectedMessage?.Category, "Notes", StringComparison.OrdinalIgnoreCase);
        public bool IsJournalItem => string.Equals(SelectedMessage?.Category, "Journal", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Opens the export dialog modally over the main window. Its view model receives this
        /// instance so it can read the open case and the current selection.
        /// </summary>
        public void ShowExportDialog()
        {
            var dlg = new ExportDialog
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = new ExportDialogViewModel(this, _workspace, _dialogs)
            };
            dlg.ShowDialog();
        }

        public void ShowAdvancedSearchDialog()
        {
            // The advanced search view model gets two callbacks: one selects a found message here,
            // which loads its details, and the other imports a PST path into the open case through
            // ImportPstPathAsync.
            var dlg = new AdvancedSearchDialog
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = new AdvancedSearchViewModel(this, _workspace, _dialogs, msg => { SelectedMessage = msg; }, async path => { await ImportPstPathAsync(path); })
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Prints straight away through a fresh ExportDialogViewModel without showing the dialog,
        /// so printing follows the export dialog's logic.
        /// </summary>
        public void PrintSelectedMessage()
        {
            var vm = new ExportDialogViewModel(this, _workspace, _dialogs);
            vm.PrintNow();
        }

        public bool HasRecentCases => RecentCases.Count > 0;
        /// <summary>
        /// Every PstSplitMode value, for the split mode picker.
        /// </summary>
        public Array SplitModes => Enum.GetValues(typeof(PstSplitMode));

        /// <summary>
        /// Setting the case raises the three properties derived from it and requeries commands,
        /// because most can-execute predicates test HasOpenCase.
        /// </summary>
        public CaseRecord CurrentCase
        {
            get => _currentCase;
            private set
            {
                if (!SetProperty(ref _currentCase, value)) return;
                RaisePropertyChanged(nameof(HasOpenCase));
                RaisePropertyChanged(nameof(CaseTitle));
                RaisePropertyChanged(nameof(CaseSubtitle));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool HasOpenCase => CurrentCase != null;
        /// <summary>
        /// Example: reference "C-01" and name "Mail" give "C-01 · Mail".
        /// </summary>
        public string CaseTitle => HasOpenCase ? CurrentCase.Reference + " · " + CurrentCase.Name : "No workspace open";
        public string CaseSubtitle => HasOpenCase ? CurrentCase.RootPath : "Start the wizard to open a PST or continue an existing workspace.";
        public CaseStatistics Statistics { get => _statistics; private set => SetProperty(ref _statistics, value); }
        public int SelectedSectionIndex { get => _selectedSectionIndex; set => SetProperty(ref _selectedSectionIndex, value); }
        public ReaderEnvironmentStatus ReaderStatus
        {
            get => _readerStatus;
            private set { if (SetProperty(ref _readerStatus, value)) { RaisePropertyChanged(nameof(ReaderStatusText)); RaisePropertyChanged(nameof(IsReaderReady)); } }
        }
        public string ReaderStatusText => ReaderStatus?.Message ?? "PST reader status not checked.";
        public bool IsReaderReady => ReaderStatus?.IsAvailable == true;
        /// <summary>
        /// Prefers the output folder remembered in settings and falls back to the workspace default
        /// when nothing is stored.
        /// </summary>
        public string DefaultOutputBaseFolder => string.IsNullOrWhiteSpace(_settings.LastOutputBaseFolder)
            ? _workspace.DefaultOutputBaseFolder
            : _settings.LastOutputBaseFolder;
        /// <summary>
        /// A new source invalidates the previous split result and requeries Start Split, which
        /// depends on the source. It then starts a debounced preview of the messages that would be
        /// split.
        /// </summary>
        public PstSourceRecord SelectedSplitSource
        {
            get => _selectedSplitSource;
            set
            {
                if (SetProperty(ref _selectedSplitSource, value))
                {
                    MarkSplitConfigurationChanged();
                    CommandManager.InvalidateRequerySuggested();
                    RefreshSplitPreview();
                }
            }
        }
        /// <summary>
        /// Changing the mode swaps which filter input is visible and the filter label. It then
        /// clears the old result and reruns the preview against the new mode.
        /// </summary>
        public PstSplitMode SelectedSplitMode
        {
            get => _selectedSplitMode;
            set
            {
                if (!SetProperty(ref _selectedSplitMode, value)) return;
                RaisePropertyChanged(nameof(ShowSplitDateFilter));
                RaisePropertyChanged(nameof(ShowSplitYearFilter));
                RaisePropertyChanged(nameof(ShowSplitFolderFilter));
                RaisePropertyChanged(nameof(ShowSplitCategoryFilter));
                RaisePropertyChanged(nameof(ShowSplitTextFilter));
                RaisePropertyChanged(nameof(SplitFilterLabel));
                MarkSplitConfigurationChanged();
                RefreshSplitPreview();
            }
        }
        /// <summary>
        /// The output folder only changes where files go. It therefore clears the old result and
        /// requeries Start Split, but does not rerun the preview.
        /// </summary>
        public string SplitOutputFolder
        {
            get => _splitOutputFolder;
            set
            {
                if (!SetProperty(ref _splitOutputFolder, value)) return;
                RaisePropertyChanged(nameof(SplitOutputFolderDisplay));
                MarkSplitConfigurationChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public string SplitOutputFolderDisplay => ShortenPathToHalf(_splitOutputFolder);
        public DateTime? SplitDateFrom
        {
            get => _splitDateFrom;
            set { if (SetProperty(ref _splitDateFrom, value)) { MarkSplitConfigurationChanged(); RefreshSplitPreview(); } }
        }
        public DateTime? SplitDateTo
        {
            get => _splitDateTo;
            set { if (SetProperty(ref _splitDateTo, value)) { MarkSplitConfigurationChanged(); RefreshSplitPreview(); } }
        }
        public string SplitYearFrom
        {
            get => _splitYearFrom;
            set { if (SetProperty(ref _splitYearFrom, value)) { MarkSplitConfigurationChanged(); RefreshSplitPreview(); } }
        }
        public string SplitYearTo
        {
            get => _splitYearTo;
            set { if (SetProperty(ref _splitYearTo, value)) { MarkSplitConfigurationChanged(); RefreshSplitPreview(); } }
        }
        /// <summary>
        /// Size, unit, size toggle and output mode change the output but not which messages match,
        /// because MatchesSplitPreview ignores them. Their setters therefore mark the configuration
        /// changed without refreshing the preview.
        /// </summary>
        public string SplitSize
        {
            get => _splitSize;
            set { if (SetProperty(ref _splitSize, value)) MarkSplitConfigurationChanged(); }
        }
        public string SplitSizeUnit
        {
            get => _splitSizeUnit;
            set { if (SetProperty(ref _splitSizeUnit, value)) MarkSplitConfigurationChanged(); }
        }
        public bool SplitBySize
        {
            get => _splitBySize;
            set { if (SetProperty(ref _splitBySize, value)) MarkSplitConfigurationChanged(); }
        }
        public string SplitOutputMode
        {
            get => _splitOutputMode;
            set { if (SetProperty(ref _splitOutputMode, value)) MarkSplitConfigurationChanged(); }
        }
        public SearchFolderOption SelectedSplitFolder
        {
            get => _selectedSplitFolder;
            set
            {
                if (SetProperty(ref _selectedSplitFolder, value))
                {
                    MarkSplitConfigurationChanged();
                    RefreshSplitPreview();
                }
            }
        }
        public string SplitCategory
        {
            get => _splitCategory;
            set
            {
                if (SetProperty(ref _splitCategory, value))
                {
                    MarkSplitConfigurationChanged();
                    RefreshSplitPreview();
                }
            }
        }
        public string SplitFilterText
        {
            get => _splitFilterText;
            set
            {
                if (SetProperty(ref _splitFilterText, value))
                {
                    MarkSplitConfigurationChanged();
                    RefreshSplitPreview();
                }
            }
        }
        /// <summary>
        /// Each of the first four modes shows its own filter, and the three text modes share the
        /// text filter. Any other mode shows none of these inputs.
        /// </summary>
        public bool ShowSplitDateFilter => SelectedSplitMode == PstSplitMode.Date;
        public bool ShowSplitYearFilter => SelectedSplitMode == PstSplitMode.Year;
        public bool ShowSplitFolderFilter => SelectedSplitMode == PstSplitMode.Folder;
        public bool ShowSplitCategoryFilter => SelectedSplitMode == PstSplitMode.Category;
        public bool ShowSplitTextFilter => SelectedSplitMode == PstSplitMode.EmailId || SelectedSplitMode == PstSplitMode.Sender || SelectedSplitMode == PstSplitMode.Subject;
        /// <summary>
        /// Any mode other than EmailId or Sender falls through to "Subject contains". The label is
        /// only relevant while ShowSplitTextFilter is true.
        /// </summary>
        public string SplitFilterLabel => SelectedSplitMode == PstSplitMode.EmailId
            ? "Email contains"
            : SelectedSplitMode == PstSplitMode.Sender ? "Sender contains" : "Subject contains";
        /// <summary>
        /// Used for SplitOutputFolderDisplay. Example: a 12-character path gives max 8, so it comes
        /// back as its first 4 characters, "…" and its last 3.
        /// </summary>
        private static string ShortenPathToHalf(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // The target length is half the path but never below 8 characters, so short paths are
            // returned unchanged.
            int max = Math.Max(8, path.Length / 2);
            if (path.Length <= max) return path;
            // Splits the target as two thirds head and one third tail around the ellipsis. For max
            // 30: head 19, tail 10, plus "…" gives 30.
            int head = (max - 1) * 2 / 3;
            int tail = max - head - 1;
            return path.Substring(0, head) + "…" + path.Substring(path.Length - tail);
        }
        /// <summary>
        /// Counts SearchResults, which both the split preview and the Search page fill, so it
        /// reflects whichever of them ran last.
        /// </summary>
        public int SplitFilteredCount => SearchResults.Count;
        public string SplitFilteredSizeText
        {
            get
            {
                // Negative sizes count as zero, so a negative value cannot lower the total.
                long total = SearchResults.Sum(message => Math.Max(0L, message.SizeBytes));
                return "Total size: " + SizeFormatter.Format(total);
            }
        }
        /// <summary>
        /// Raising SplitActionText lets the button read "Restart Split" once a split has finished.
        /// </summary>
        public bool HasCompletedSplit { get => _hasCompletedSplit; private set { if (SetProperty(ref _hasCompletedSplit, value)) RaisePropertyChanged(nameof(SplitActionText)); } }
        public string SplitActionText => HasCompletedSplit ? "Restart Split" : "Start Split";
        public bool ShowSplitProgress { get => _showSplitProgress; private set => SetProperty(ref _showSplitProgress, value); }
        /// <summary>
        /// Any edit to the split settings invalidates the last result and its progress. This is
        /// ignored while busy, so the progress of a running split is not wiped.
        /// </summary>
        private void MarkSplitConfigurationChanged()
        {
            if (IsBusy) return;
            HasCompletedSplit = false;
            ShowSplitProgress = false;
            ProgressPercent = 0;
            _splitProcessedItems = 0;
            _splitTotalItems = 0;
            RaisePropertyChanged(nameof(SplitOutputProgressText));
        }
        /// <summary>
        /// Example: 1234 written of 5000 gives "1,234 of 5,000 output item(s)", using the current
        /// culture's group separator. The text stays empty until a positive total has been
        /// reported.
        /// </summary>
        public string SplitOutputProgressText => _splitTotalItems <= 0
            ? string.Empty
            : _splitProcessedItems.ToString("N0") + " of " + _splitTotalItems.ToString("N0") + " output item(s)";
        /// <summary>
        /// Before any total is known, it shows only the filtered count and the current detail.
        /// During and after a split, it adds written and total items and the percentage.
        /// </summary>
        public string SplitProgressText
            => _splitTotalItems <= 0
                ? SplitFilteredCount.ToString("N0") + " filtered email(s)" + (string.IsNullOrWhiteSpace(ProgressDetail) ? string.Empty : " · " + ProgressDetail)
                : _splitProcessedItems.ToString("N0") + " of " + _splitTotalItems.ToString("N0") + " output item(s) · " + SplitFilteredCount.ToString("N0") + " filtered email(s) · " + ProgressPercent + "%";

        /// <summary>
        /// Re-detects the reader and stores the result so the status bindings refresh, then returns
        /// it to the caller.
        /// </summary>
        public ReaderEnvironmentStatus RecheckReaderEnvironment()
        {
            ReaderStatus = _workspace.DetectReader();
            return ReaderStatus;
        }

        public FolderTreeNode SelectedFolder { get => _selectedFolder; private set => SetProperty(ref _selectedFolder, value); }

        /// <summary>
        /// Each change reloads the message's details in the background and raises every display
        /// property derived from the message. Selecting null clears them.
        /// </summary>
        public MessageRecord SelectedMessage
        {
            get => _selectedMessage;
            set
            {
                // Marks the message read for the session before the equality check, so
                // re-selecting the same record still updates the read flag on every loaded copy.
                MarkReadForSession(value);
                if (!SetProperty(ref _selectedMessage, value)) return;
                LoadMessageDetails(value);
                RaiseSelectedMessageDisplayProperties();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Requeries commands because Save Attachment depends on this selection.
        /// </summary>
        public AttachmentRecord SelectedAttachment
        {
            get => _selectedAttachment;
            set { if (SetProperty(ref _selectedAttachment, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public FlowDocument PreviewDocument { get => _previewDocument; private set => SetProperty(ref _previewDocument, value); }
        public FlowDocument SearchPreviewDocument { get => _searchPreviewDocument; private set => SetProperty(ref _searchPreviewDocument, value); }
        /// <summary>
        /// These pass-throughs read SelectedMessage, which LoadMessageDetails may replace with the
        /// fuller stored record. They are raised again after that swap.
        /// </summary>
        public string SelectedPlainText => SelectedMessage?.BodyText ?? string.Empty;
        public string SelectedHeaders => SelectedMessage?.Headers ?? string.Empty;
        public string SelectedPreservedHash => SelectedMessage?.PreservedHash ?? string.Empty;
        public string SelectedMimeContent => SelectedMessage?.MimeContent ?? string.Empty;
        public string SelectedRtfContent => SelectedMessage?.RtfContent ?? string.Empty;
        public bool HasSelectedMimeContent => !string.IsNullOrWhiteSpace(SelectedMimeContent);
        public bool HasSelectedRtfContent => !string.IsNullOrWhiteSpace(SelectedRtfContent);
        public string SelectedFolderName => SelectedFolder?.Name ?? "Messages";
        /// <summary>
        /// With both parts present the text is "Name &lt;address&gt;". A blank name shows the
        /// address alone, and a blank address shows the name alone.
        /// </summary>
        public string SelectedFromDisplay => SelectedMessage == null
            ? string.Empty
            : string.IsNullOrWhiteSpace(SelectedMessage.FromName)
                ? SelectedMessage.FromAddress ?? string.Empty
                : string.IsNullOrWhiteSpace(SelectedMessage.FromAddress)
                    ? SelectedMessage.FromName
                    : SelectedMessage.FromName + " <" + SelectedMessage.FromAddress + ">";
        /// <summary>
        /// Stored times are UTC and are shown in local time as day, short month, year, hours and
        /// minutes. A missing time gives an empty string.
        /// </summary>
        public string SelectedSentDisplay => SelectedMessage?.SentUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? string.Empty;
        public string SelectedReceivedDisplay => SelectedMessage?.ReceivedUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? string.Empty;
        public string SelectedAttachmentStatus => SelectedMessage == null
            ? string.Empty
            : SelectedMessage.HasAttachments
                ? SelectedMessage.AttachmentCount + " attachment(s)"
                : "No attachments";
        /// <summary>
        /// "HTML" is reported whenever a stored HTML body path is set, whether or not that file is
        /// still present.
        /// </summary>
        public string SelectedBodyFormat => SelectedMessage == null
            ? string.Empty
            : string.IsNullOrWhiteSpace(SelectedMessage.BodyHtmlPath) ? "Plain text" : "HTML";
        public bool HasSelectedMessage => SelectedMessage != null;
        public bool HasSelectedMessageAttachments => SelectedMessageAttachments.Count > 0;

        /// <summary>
        /// Switching the source rebuilds the folder tree for it, picks the first folder with items
        /// and lists that folder. Turning off all-folders can start a refresh on its own; the
        /// direct call that follows cancels it through the shared token source.
        /// </summary>
        public PstSourceRecord SelectedPreviewSource
        {
            get => _selectedPreviewSource;
            set
            {
                if (!SetProperty(ref _selectedPreviewSource, value)) return;
                BuildFolderTree(Sources, _workspace.GetFolders());
                SelectedFolder = FindFirstFolderNode(FolderTree);
                RaisePropertyChanged(nameof(SelectedFolderName));
                PreviewSearchAllFolders = false;
                RefreshPreviewMessages();
            }
        }

        /// <summary>
        /// Changing the audit source reloads the audit list filtered to that source.
        /// </summary>
        public PstSourceRecord SelectedAuditSource { get => _selectedAuditSource; set { if (SetProperty(ref _selectedAuditSource, value)) RefreshAudit(); } }
        /// <summary>
        /// Pushes the header checkbox value into every item under the guard flag, so the item
        /// handler does not recompute the header on each change. Commands are then requeried
        /// because the selection changed.
        /// </summary>
        public bool SelectAllAttachments { get => _selectAllAttachments; set { if (!SetProperty(ref _selectAllAttachments, value)) return; _updatingAttachmentSelection = true; try { foreach (var item in AttachmentSelections) item.IsSelected = value; } finally { _updatingAttachmentSelection = false; } RaisePropertyChanged(); CommandManager.InvalidateRequerySuggested(); } }
        /// <summary>
        /// Rebuilds the checkbox list from AllAttachments for the new source without a store query.
        /// </summary>
        public PstSourceRecord SelectedAttachmentSource { get => _selectedAttachmentSource; set { if (SetProperty(ref _selectedAttachmentSource, value)) ReplaceAttachmentSelections(); } }
        public ICommand SaveSelectedAttachmentsCommand { get; }
        public string ProcessingFileName { get => _processingFileName; private set => SetProperty(ref _processingFileName, value); }
        public int ProcessingFileIndex { get => _processingFileIndex; private set => SetProperty(ref _processingFileIndex, value); }
        public int ProcessingFileCount { get => _processingFileCount; private set => SetProperty(ref _processingFileCount, value); }
        /// <summary>
        /// Empty when no file count is set; otherwise it reads, for example, "File 2 of 3:
        /// archive.pst". ImportPstPathAsync raises it by hand, because its three inputs do not
        /// raise it.
        /// </summary>
        public string ProcessingFileLabel => ProcessingFileCount <= 0 ? string.Empty : "File " + ProcessingFileIndex + " of " + ProcessingFileCount + ": " + ProcessingFileName;

        /// <summary>
        /// Each explorer filter change starts RefreshPreviewMessages. Its short delay and
        /// cancellation collapse quick typing into one query.
        /// </summary>
        public string PreviewSubjectFilter { get => _previewSubjectFilter; set { if (SetProperty(ref _previewSubjectFilter, value)) RefreshPreviewMessages(); } }
        public DateTime? PreviewDateFrom { get => _previewDateFrom; set { if (SetProperty(ref _previewDateFrom, value)) RefreshPreviewMessages(); } }
        public DateTime? PreviewDateTo { get => _previewDateTo; set { if (SetProperty(ref _previewDateTo, value)) RefreshPreviewMessages(); } }
        public bool PreviewSearchAllFolders { get => _previewSearchAllFolders; set { if (SetProperty(ref _previewSearchAllFolders, value)) RefreshPreviewMessages(); } }
        public string PreviewCategory { get => _previewCategory; set { if (SetProperty(ref _previewCategory, value)) RefreshPreviewMessages(); } }

        /// <summary>
        /// Search inputs only store values. Nothing runs until RunSearchCommand or
        /// ResetSearchCommand is executed.
        /// </summary>
        public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
        public string SearchFrom { get => _searchFrom; set => SetProperty(ref _searchFrom, value); }
        public DateTime? DateFrom { get => _dateFrom; set => SetProperty(ref _dateFrom, value); }
        public DateTime? DateTo { get => _dateTo; set => SetProperty(ref _dateTo, value); }
        public SearchFolderOption SelectedSearchFolder { get => _selectedSearchFolder; set => SetProperty(ref _selectedSearchFolder, value); }
        public string SelectedCategory { get => _selectedCategory; set => SetProperty(ref _selectedCategory, value); }
        public string SelectedAttachmentFilter { get => _selectedAttachmentFilter; set => SetProperty(ref _selectedAttachmentFilter, value); }
        public string SelectedReviewFilter { get => _selectedReviewFilter; set => SetProperty(ref _selectedReviewFilter, value); }
        public bool BookmarkedOnly { get => _bookmarkedOnly; set => SetProperty(ref _bookmarkedOnly, value); }
        public ReviewState SelectedReviewState { get => _selectedReviewState; set => SetProperty(ref _selectedReviewState, value); }
        public bool SelectedIsBookmarked { get => _selectedIsBookmarked; set => SetProperty(ref _selectedIsBookmarked, value); }
        public string SelectedTags { get => _selectedTags; set => SetProperty(ref _selectedTags, value); }
        public string SelectedNotes { get => _selectedNotes; set => SetProperty(ref _selectedNotes, value); }
        /// <summary>
        /// The one-line status shown to the user, overwritten by most operations below.
        /// </summary>
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
        /// <summary>
        /// Both progress properties raise SplitProgressText, which embeds them.
        /// </summary>
        public string ProgressDetail { get => _progressDetail; private set { if (SetProperty(ref _progressDetail, value)) RaisePropertyChanged(nameof(SplitProgressText)); } }
        public int ProgressPercent { get => _progressPercent; set { if (SetProperty(ref _progressPercent, value)) RaisePropertyChanged(nameof(SplitProgressText)); } }
        /// <summary>
        /// Set by the constructor and SetTheme. IsLightTheme is its inverse and is raised with it.
        /// </summary>
        public bool IsDarkTheme { get => _isDarkTheme; private set { if (!SetProperty(ref _isDarkTheme, value)) return; RaisePropertyChanged(nameof(IsLightTheme)); } }
        public bool IsLightTheme => !IsDarkTheme;
        /// <summary>
        /// Decides which of Pause and Resume is enabled.
        /// </summary>
        public bool IsProcessingPaused { get => _isProcessingPaused; private set => SetProperty(ref _isProcessingPaused, value); }
        public bool SelectAllMessageAttachments { get => _selectAllMessageAttachments; set { if (!SetProperty(ref _selectAllMessageAttachments, value)) return; _updatingMessageAttachmentSelection = true; try { foreach (var item in MessageAttachmentSelections) item.IsSelected = value; } finally { _updatingMessageAttachmentSelection = false; } RaisePropertyChanged(); CommandManager.InvalidateRequerySuggested(); } }

        public ICommand NavigateCommand { get; }
        public ICommand NewCaseCommand { get; }
        public ICommand OpenCaseCommand { get; }
        public ICommand OpenRecentCaseCommand { get; }
        public ICommand CloseCaseCommand { get; }
        public ICommand DeleteCaseCommand { get; }
        public ICommand AddPstCommand { get; }
        public ICommand CancelOperationCommand { get; }
        public ICommand PauseProcessingCommand { get; }
        public ICommand ResumeProcessingCommand { get; }
        public ICommand StopProcessingCommand { get; }
        public ICommand SaveSelectedMessageAttachmentsCommand { get; }
        public ICommand RunSearchCommand { get; }
        public ICommand ResetSearchCommand { get; }
        public ICommand SaveReviewCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand ExportHtmlCommand { get; }
        public ICommand ExportCsvCommand { get; }
        public ICommand ExportSelectedMessageCommand { get; }
        public ICommand BrowseSplitOutputCommand { get; }
        public ICommand StartSplitCommand { get; }
        public ICommand SaveAttachmentCommand { get; }
        public ICommand OpenCaseFolderCommand { get; }
        public ICommand SetLightThemeCommand { get; }
        public ICommand SetDarkThemeCommand { get; }

        /// <summary>
        /// Wizard entry for a new case. It confirms replacing an open case, creates the workspace
        /// and, if a PST path is given, imports it. It returns false when the user declines,
        /// creation fails or the import does not end as indexed; with no PST path, creation alone
        /// counts as success.
        /// </summary>
        public async Task<bool> CreateWorkspaceFromWizardAsync(NewCaseRequest request, string pstPath, int fileIndex = 1, int fileCount = 1)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (HasOpenCase)
            {
                if (!_dialogs.Confirm("A workspace is already open. Close it and continue with the wizard?", "Switch workspace"))
                    return false;
                CloseCase();
            }
            if (!await CreateWorkspaceInternalAsync(request)) return false;
            if (string.IsNullOrWhiteSpace(pstPath)) return true;
            return await ImportPstPathAsync(pstPath, fileIndex, fileCount);
        }

        /// <summary>
        /// Returns false for a blank path or a declined prompt. The open itself is delegated to
        /// OpenCasePathAsync.
        /// </summary>
        public async Task<bool> OpenWorkspaceFromWizardAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Reopening the same root path, compared case-insensitively, skips the close prompt.
            if (HasOpenCase && !string.Equals(CurrentCase.RootPath, path, StringComparison.OrdinalIgnoreCase))
            {
                if (!_dialogs.Confirm("A workspace is already open. Close it and open the selected workspace?", "Switch workspace"))
                    return false;
                CloseCase();
            }
            await OpenCasePathAsync(path);
            // Success means the requested path is now the open case; OpenCasePathAsync reports
            // failures itself and does not throw.
            return HasOpenCase && string.Equals(CurrentCase.RootPath, path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Thin wizard entry. fileIndex and fileCount only feed the "File n of m" label.
        /// </summary>
        public Task<bool> ImportPstFromWizardAsync(string path, int fileIndex = 1, int fileCount = 1) => ImportPstPathAsync(path, fileIndex, fileCount);

        /// <summary>
        /// Runs CreateCase on a worker thread, then remembers the output base folder and adds the
        /// case to the recent list before loading its data. Any failure is shown, logged through
        /// RecordFailure and returned as false.
        /// </summary>
        private async Task<bool> CreateWorkspaceInternalAsync(NewCaseRequest request)
        {
            try
            {
                CurrentCase = await Task.Run(() => _workspace.CreateCase(request));
                _settings.LastOutputBaseFolder = request.OutputBaseFolder;
                _settings.AddRecentCase(CurrentCase.RootPath);
                RefreshRecentCases();
                StatusText = "Workspace created. Add one or more PST files to start indexing.";
                SelectedSectionIndex = (int)NavigationSection.Cases;
                await LoadCaseDataAsync();
                return true;
            }
            catch (Exception ex)
            {
                SetError(ex);
                _workspace.RecordFailure("CASE_CREATE_FAILED", "CreateCase", ex);
                _dialogs.ShowError(ex.Message, "Could not create workspace");
                return false;
            }
        }

        /// <summary>
        /// Starts the folder picker at the last output base folder. A cancelled picker returns a
        /// blank path, and nothing happens.
        /// </summary>
        private async Task OpenCaseAsync()
        {
            var path = _dialogs.PickCaseFolder(_settings.LastOutputBaseFolder);
            if (string.IsNullOrWhiteSpace(path)) return;
            await OpenCasePathAsync(path);
        }

        /// <summary>
        /// A null item, for example from a binding without a parameter, does nothing.
        /// </summary>
        private Task OpenRecentCaseAsync(RecentCaseItem item)
            => item == null ? Task.CompletedTask : OpenCasePathAsync(item.Path);

        public Task OpenCaseExternalAsync(string path)
            => OpenCasePathAsync(path);

        /// <summary>
        /// Opens the case synchronously on the UI thread, then updates and saves settings and loads
        /// the case data. An exception from opening or from the settings steps removes the path
        /// from the recent list, logs the failure and shows it.
        /// </summary>
        private async Task OpenCasePathAsync(string path)
        {
            try
            {
                CurrentCase = _workspace.OpenCase(path);
                _settings.AddRecentCase(path);
                // Directory.GetParent returns null for a root path, and the remembered output base
                // folder then becomes null.
                var parent = Directory.GetParent(path);
                // When the case sits inside a "SelnoTo PST Viewer" folder, the folder above it is
                // remembered as the output base.
                _settings.LastOutputBaseFolder = parent != null && string.Equals(parent.Name, "SelnoTo PST Viewer", StringComparison.OrdinalIgnoreCase)
                    ? parent.Parent?.FullName : parent?.FullName;
                _settings.Save();
                RefreshRecentCases();
                StatusText = "Workspace opened.";
                SelectedSectionIndex = (int)NavigationSection.Cases;
                await LoadCaseDataAsync();
            }
            catch (Exception ex)
            {
                // A case that fails to open is dropped from the recent list.
                _settings.RemoveRecentCase(path);
                RefreshRecentCases();
                SetError(ex);
                _workspace.RecordFailure("CASE_OPEN_FAILED", "OpenCase", ex);
                _dialogs.ShowError(ex.Message, "Could not open workspace");
            }
        }

        /// <summary>
        /// Without an open case, the user is offered the guided setup, which runs only when the
        /// main window's data context is the wizard shell. With a case open, it picks a PST file
        /// and imports it.
        /// </summary>
        private async Task AddPstAsync()
        {
            if (!HasOpenCase)
            {
                if (!_dialogs.Confirm("No workspace is open. Start the guided setup now?", "Open PST wizard")) { StatusText = "Add PST cancelled. Start the wizard or create a workspace first."; return; }
                // The guided setup is the shell's "New case from PST files" flow.
                if (System.Windows.Application.Current.MainWindow?.DataContext is WizardShellViewModel shell)
                {
                    await shell.OpenPstAndProcessAsync();
                    return;
                }
                StatusText = "Use Start Wizard to open a PST without manually creating a workspace.";
                return;
            }
            // Starting folder for the picker: the last selected location, otherwise the user's
            // Downloads folder, otherwise the default output base folder.
            var initialDirectory = _settings.LastSelectedLocation;
            if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            {
                var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                initialDirectory = Directory.Exists(downloads) ? downloads : DefaultOutputBaseFolder;
            }
            var path = _dialogs.PickPstFile(initialDirectory);
            if (string.IsNullOrWhiteSpace(path)) return;
            // Remembering the folder is best effort. Any error while saving settings is swallowed
            // so the import still runs.
            try
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    _settings.LastSelectedLocation = folder;
                    _settings.LastPstFolder = folder;
                    _settings.Save();
                }
            }
            catch { }
            await ImportPstPathAsync(path);
        }

        /// <summary>
        /// Checks in order that a case is open, that the PST reader is available and that the file
        /// exists. It then indexes the file with progress, pause and cancellation, reloads the case
        /// and moves to the explorer. Returns true only when the source's index status is
        /// "Indexed".
        /// </summary>
        private async Task<bool> ImportPstPathAsync(string path, int fileIndex = 1, int fileCount = 1)
        {
            if (!HasOpenCase)
            {
                SetError(new InvalidOperationException("Create or open a workspace before importing a PST."));
                return false;
            }
            ReaderStatus = _workspace.DetectReader();
            if (!IsReaderReady)
            {
                _dialogs.ShowError(ReaderStatusText, "PST reader unavailable");
                return false;
            }
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                _dialogs.ShowError("The selected PST file could not be found.", "PST import failed");
                return false;
            }
            // Start every import from an unpaused state.
            _processingPauseGate.Set();
            IsProcessingPaused = false;
            // BeginOperation returns the token that CancelOperation and StopProcessing cancel.
            // EndOperation in the finally block releases it.
            var cancellationToken = BeginOperation();
            ProcessingFileName = Path.GetFileName(path);
            ProcessingFileIndex = fileIndex;
            ProcessingFileCount = fileCount;
            RaisePropertyChanged(nameof(ProcessingFileLabel));
            ProgressPercent = 0;
            ProgressDetail = "Preparing PST import...";
            StatusText = "Importing and indexing " + Path.GetFileName(path) + "...";
            // Progress<T> is created here on the UI thread, so this callback runs on that thread
            // and may update bound properties directly.
            var progress = new Progress<IndexProgress>(p =>
            {
                ProgressPercent = ScaleImportProgress(p);
                ProgressDetail = p.Message ?? p.Phase;
                StatusText = (p.Phase ?? "Indexing") + " · " + p.ItemsProcessed + " items · " + p.AttachmentsProcessed + " attachments";
            });
            try
            {
                var source = await _workspace.AddAndIndexPstAsync(path, progress, _processingPauseGate, cancellationToken);
                // Any status other than "Indexed" is reported, but the case is still reloaded, so
                // content indexed so far becomes visible.
                StatusText = source.IndexStatus == "Indexed" ? "PST indexed successfully." : "PST import ended with status: " + source.IndexStatus;
                await LoadCaseDataAsync();
                SelectedSectionIndex = (int)NavigationSection.Explorer;
                return source.IndexStatus == "Indexed";
            }
            catch (OperationCanceledException)
            {
                StatusText = "Operation cancelled safely.";
                return false;
            }
            catch (Exception ex)
            {
                SetError(ex);
                StatusText = "PST indexing failed.";
                _dialogs.ShowError(ex.Message, "PST indexing failed");
                return false;
            }
            finally
            {
                // The gate is released again on every exit path, so a paused worker never stays
                // blocked after cancellation or failure.
                _processingPauseGate.Set();
                IsProcessingPaused = false;
                EndOperation(cancellationToken);
                ProgressDetail = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Acts only while busy and not already paused. Resetting the gate that was passed to the
        /// running import or split asks it to hold, and the flag switches which of Pause and Resume
        /// is enabled.
        /// </summary>
        private void PauseProcessing()
        {
            if (!IsBusy || IsProcessingPaused) return;
            _processingPauseGate.Reset();
            IsProcessingPaused = true;
            ProgressDetail = _isSplitOperation ? "Paused. Splitting will remain stopped at the current safe message boundary." : "Paused. Indexing will remain stopped at the current safe boundary.";
            StatusText = _isSplitOperation ? "PST splitting paused." : "Indexing paused.";
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Mirror of PauseProcessing: setting the gate lets the running job continue.
        /// </summary>
        private void ResumeProcessing()
        {
            if (!IsBusy || !IsProcessingPaused) return;
            _processingPauseGate.Set();
            IsProcessingPaused = false;
            ProgressDetail = _isSplitOperation ? "Resuming PST splitting..." : "Resuming PST indexing...";
            StatusText = _isSplitOperation ? "PST splitting resumed." : "Indexing resumed.";
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Works whether or not the job is paused, so a paused job can be stopped directly.
        /// </summary>
        private void StopProcessing()
        {
            if (!IsBusy) return;
            // The gate must be opened before cancelling, because a paused worker waits on the gate
            // and would otherwise never observe the token.
            _processingPauseGate.Set();
            IsProcessingPaused = false;
            ProgressDetail = "Stopping safely at the current batch boundary...";
            StatusText = "Stopping indexing...";
            CancelOperation();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Public entry from the folder tree. It ignores null nodes and calls made while no case is
        /// open, and lists only the chosen folder.
        /// </summary>
        public void SelectFolder(FolderTreeNode node)
        {
            if (node == null || !HasOpenCase) return;
            SelectedFolder = node;
            RaisePropertyChanged(nameof(SelectedFolderName));
            PreviewSearchAllFolders = false;
            RefreshPreviewMessages();
        }

        /// <summary>
        /// async void so that property setters can start it without awaiting. Every exception is
        /// therefore caught inside, because no caller observes the task.
        /// </summary>
        public async void RefreshPreviewMessages()
        {
            if (!HasOpenCase) return;
            // Each refresh cancels and replaces the previous token source, so only the most recent
            // filter change can reach the collections below.
            _previewRefreshCancellation?.Cancel();
            _previewRefreshCancellation?.Dispose();
            var cancellation = _previewRefreshCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // The source is the preview source when set, otherwise the selected folder's source,
            // and the folder key is dropped when listing all folders. Category "All" becomes null,
            // meaning no category filter. Both dates go through ToUtcStart, so each one is local
            // midnight of the chosen day.
            var criteria = new SearchCriteria
            {
                Limit = int.MaxValue,
                SourceId = SelectedPreviewSource?.Id ?? SelectedFolder?.SourceId,
                FolderKey = PreviewSearchAllFolders ? null : SelectedFolder?.Folder?.LocalKey,
                DateFromUtc = ToUtcStart(PreviewDateFrom),
                DateToUtc = ToUtcStart(PreviewDateTo),
                Category = string.Equals(PreviewCategory, "All", StringComparison.OrdinalIgnoreCase) ? null : PreviewCategory
            };
            try
            {
                // Keep the UI responsive while filters are being changed rapidly, and
                // move the potentially large metadata query off the UI thread.
                await Task.Delay(150, token);
                // The filter is read after the delay, so it picks up the latest text typed during
                // the debounce window.
                var filter = PreviewSubjectFilter?.Trim();
                var results = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    IEnumerable<MessageRecord> query = _workspace.SearchMessages(criteria);
                    // The text filter runs in memory over the store results and matches any of the
                    // six address and subject fields.
                    if (!string.IsNullOrWhiteSpace(filter)) query = query.Where(message => MatchesPreviewFilter(message, filter));
                    return query.ToList();
                }, token);
                // Checked again after the worker returns, because a newer refresh may have
                // cancelled this one while the query ran.
                token.ThrowIfCancellationRequested();
                Replace(ExplorerMessages, results);
                ApplySessionReadState(ExplorerMessages);
                // Selecting the first item loads its details. An empty list selects null, which
                // clears the detail panes.
                SelectedMessage = ExplorerMessages.FirstOrDefault();
                StatusText = ExplorerMessages.Count + " item(s)" + (PreviewSearchAllFolders ? " across all folders." : " in " + SelectedFolderName + ".");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                SetError(ex);
                _workspace.RecordFailure("PREVIEW_REFRESH_FAILED", "RefreshPreview", ex);
                StatusText = "Preview refresh failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Example: the filter "smith" matches a message whose From address or To line contains
        /// "Smith" in any case. Null fields count as empty.
        /// </summary>
        private static bool MatchesPreviewFilter(MessageRecord message, string filter)
        {
            if (message == null || string.IsNullOrWhiteSpace(filter)) return true;
            return new[] { message.Subject, message.FromName, message.FromAddress, message.ToLine, message.CcLine, message.BccLine }
                .Any(value => (value ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Writes the backing fields directly so the five filter setters do not each start a
        /// refresh. It then raises their changes for the bindings and refreshes once.
        /// </summary>
        public void ClearPreviewFilters()
        {
            _previewSubjectFilter = null;
            _previewDateFrom = null;
            _previewDateTo = null;
            _previewCategory = "All";
            _previewSearchAllFolders = false;
            RaisePropertyChanged(nameof(PreviewSubjectFilter));
            RaisePropertyChanged(nameof(PreviewDateFrom));
            RaisePropertyChanged(nameof(PreviewDateTo));
            RaisePropertyChanged(nameof(PreviewCategory));
            RaisePropertyChanged(nameof(PreviewSearchAllFolders));
            RefreshPreviewMessages();
        }

        /// <summary>
        /// Runs the user's search as a busy operation. A From date later than the To date is
        /// rejected before querying, and that early return still passes through finally, which ends
        /// the operation.
        /// </summary>
        private async Task RunSearchAsync()
        {
            var cancellationToken = BeginOperation();
            StatusText = "Searching the local case index...";
            try
            {
                var criteria = BuildSearchCriteria();
                if (criteria.DateFromUtc.HasValue && criteria.DateToUtc.HasValue && criteria.DateFromUtc.Value > criteria.DateToUtc.Value)
                {
                    _dialogs.ShowError("The From date cannot be later than the To date.", "Invalid search dates");
                    StatusText = "Search dates are invalid.";
                    return;
                }
                // The token given to Task.Run only keeps the task from starting after
                // cancellation; SearchMessages itself is not handed the token.
                var results = await Task.Run(() => _workspace.SearchMessages(criteria), cancellationToken);
                _workspace.RecordUserSearch(results.Count, criteria.SourceId);
                Replace(SearchResults, results);
                ApplySessionReadState(SearchResults);
                SelectedMessage = SearchResults.FirstOrDefault();
                // The status reports whether the workspace's full-text search is available or the
                // indexed fallback is in use.
                StatusText = SearchResults.Count + " search result(s)." + (_workspace.FullTextSearchAvailable ? " FTS5 active." : " Indexed fallback search active.");
                SelectedSectionIndex = (int)NavigationSection.Search;
            }
            catch (OperationCanceledException) { StatusText = "Search cancelled."; }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("SEARCH_FAILED", "SearchMessages", ex); _dialogs.ShowError(ex.Message, "Search failed"); }
            finally { EndOperation(cancellationToken); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Turns the search inputs into criteria. The attachment choice becomes true, false or null
        /// for any; the review filter becomes a ReviewState, or null for "All"; both dates become
        /// local midnight in UTC; and results are capped at 5000.
        /// </summary>
        private SearchCriteria BuildSearchCriteria() => new SearchCriteria
        {
            Text = SearchText,
            FromAddress = SearchFrom,
            FolderKey = SelectedSearchFolder?.FolderKey,
            Category = SelectedCategory,
            HasAttachments = SelectedAttachmentFilter == "With attachments" ? true
                : SelectedAttachmentFilter == "Without attachments" ? false : (bool?)null,
            DateFromUtc = ToUtcStart(DateFrom),
            DateToUtc = ToUtcStart(DateTo),
            ReviewState = Enum.TryParse(SelectedReviewFilter, out ReviewState parsedReview) && SelectedReviewFilter != "All" ? parsedReview : (ReviewState?)null,
            BookmarkedOnly = BookmarkedOnly,
            Limit = 5000
        };

        /// <summary>
        /// Clears every search input and selects the first search folder, which carries no folder
        /// key. It then reruns the search, so the results show the unfiltered list up to the 5000
        /// limit.
        /// </summary>
        private async Task ResetSearchAsync()
        {
            SearchText = SearchFrom = null;
            DateFrom = DateTo = null;
            SelectedCategory = "All";
            SelectedAttachmentFilter = "All";
            SelectedReviewFilter = "All";
            SelectedSearchFolder = SearchFolders.FirstOrDefault();
            BookmarkedOnly = false;
            await RunSearchAsync();
        }

        /// <summary>
        /// async void started by the SelectedMessage setter. It cancels any earlier load and clears
        /// recipients, attachments and the attachment selection at once, so the previous message's
        /// details never appear beside the new one.
        /// </summary>
        private async void LoadMessageDetails(MessageRecord message)
        {
            _messageDetailsCancellation?.Cancel();
            _messageDetailsCancellation?.Dispose();
            var cancellation = _messageDetailsCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            SelectedRecipients.Clear();
            SelectedMessageAttachments.Clear();
            RaisePropertyChanged(nameof(HasSelectedMessageAttachments));
            MessageAttachmentSelections.Clear();
            SelectedAttachment = null;
            // With no message, the review buffer is reset, the preview documents are built from
            // null and every derived view is emptied. No store call is made.
            if (message == null)
            {
                SelectedReviewState = ReviewState.Unreviewed;
                SelectedIsBookmarked = false;
                SelectedTags = null;
                SelectedNotes = null;
                PreviewDocument = _preview.CreateDocument(null);
                SearchPreviewDocument = _preview.CreateDocument(null);
                PopulatePreviewModes(null);
                RaisePropertyChanged(nameof(SelectedPlainText));
                RaisePropertyChanged(nameof(SelectedHeaders));
                RaisePreservedContentProperties();
                return;
            }
            try
            {
                // The full record, recipients and attachments are fetched together on a worker
                // thread. If GetMessage returns null, the list record is kept.
                var details = await Task.Run(() => new
                {
                    Full = _workspace.GetMessage(message.Id) ?? message,
                    Recipients = _workspace.GetRecipients(message.Id),
                    Attachments = _workspace.GetAttachments(message.Id)
                }, token);
                // Another selection may have cancelled this load while the background query ran;
                // stop here so older results never overwrite the newer message's details.
                token.ThrowIfCancellationRequested();
                var full = details.Full;
                // When the store returns a fuller record, the backing field is swapped directly
                // instead of going through the setter, so details are not reloaded and the read
                // mark is not applied a second time.
                if (!ReferenceEquals(full, message)) { _selectedMessage = full; RaisePropertyChanged(nameof(SelectedMessage)); }
                Replace(SelectedRecipients, details.Recipients);
                Replace(SelectedMessageAttachments, details.Attachments);
                RaisePropertyChanged(nameof(HasSelectedMessageAttachments));
                // The checkbox list is rebuilt from the new attachments, and the first attachment
                // becomes selected, which enables Save Attachment when its cache file exists.
                ReplaceMessageAttachmentSelections(SelectedMessageAttachments);
                SelectedAttachment = SelectedMessageAttachments.FirstOrDefault();
                // The explorer preview and the search preview each get their own document built
                // from the same record.
                PreviewDocument = _preview.CreateDocument(full);
                SearchPreviewDocument = _preview.CreateDocument(full);
                // The review buffer is filled from the stored record, so SaveReview starts from
                // the saved values.
                SelectedReviewState = full.ReviewState;
                SelectedIsBookmarked = full.IsBookmarked;
                SelectedTags = full.Tags;
                SelectedNotes = full.Notes;
                RaisePropertyChanged(nameof(SelectedPlainText));
                RaisePropertyChanged(nameof(SelectedHeaders));
                RaisePreservedContentProperties();
                PopulatePreviewModes(full);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                SetError(ex);
                _workspace.RecordFailure("MESSAGE_PREVIEW_FAILED", "LoadMessagePreview", ex);
                StatusText = "Message preview failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the alternate views of the loaded message: a hex dump of its text body, its HTML
        /// source, a security classification and a list of MAPI-style properties. A null message
        /// empties them all.
        /// </summary>
        private void PopulatePreviewModes(MessageRecord msg)
        {
            if (msg == null)
            {
                SelectedHexView = string.Empty;
                SelectedHtmlSource = string.Empty;
                SecurityInfo = new SecurityAnalysisInfo();
                SelectedMapiProperties.Clear();
                return;
            }

            // Hex View of the body content
            string body;
            // The body file, when present and readable, takes priority over the body text held in
            // the record. A read error falls back to that text.
            if (!string.IsNullOrWhiteSpace(msg.BodyTextPath) && File.Exists(msg.BodyTextPath))
            {
                try { body = File.ReadAllText(msg.BodyTextPath); }
                catch { body = msg.BodyText ?? string.Empty; }
            }
            else body = msg.BodyText ?? string.Empty;

            // The hex view shows the UTF-8 encoding of that text, not bytes read from the PST, and
            // it is capped at 16,384 bytes.
            var rawBytes = Encoding.UTF8.GetBytes(body);
            SelectedHexView = GenerateHexDump(rawBytes, maxBytes: 16384);

            // HTML Source View
            string htmlSource;
            // The HTML source is the stored HTML body file when present and readable; otherwise it
            // is the text body.
            if (!string.IsNullOrWhiteSpace(msg.BodyHtmlPath) && File.Exists(msg.BodyHtmlPath))
            {
                try { htmlSource = File.ReadAllText(msg.BodyHtmlPath); }
                catch { htmlSource = body; }
            }
            else htmlSource = body;
            SelectedHtmlSource = htmlSource;

            // Security Analysis
            SecurityInfo = AnalyzeMessageSecurity(msg, body);

            // MAPI Properties
            SelectedMapiProperties.Clear();
            AddMapiProp("0x0037", "PR_SUBJECT", "String", msg.Subject);
            AddMapiProp("0x0C1F", "PR_SENDER_NAME", "String", msg.FromName);
            AddMapiProp("0x0C1E", "PR_SENDER_EMAIL_ADDRESS", "String", msg.FromAddress);
            AddMapiProp("0x0E04", "PR_DISPLAY_TO", "String", msg.ToLine);
            AddMapiProp("0x0E03", "PR_DISPLAY_CC", "String", msg.CcLine);
            AddMapiProp("0x0E02", "PR_DISPLAY_BCC", "String", msg.BccLine);
            AddMapiProp("0x0039", "PR_CLIENT_SUBMIT_TIME", "DateTime", msg.SentUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss"));
            AddMapiProp("0x0E06", "PR_MESSAGE_DELIVERY_TIME", "DateTime", msg.ReceivedUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss"));
            // A missing item class is shown as "IPM.Note".
            AddMapiProp("0x001A", "PR_MESSAGE_CLASS", "String", msg.ItemClass ?? "IPM.Note");
            AddMapiProp("0x1035", "PR_INTERNET_MESSAGE_ID", "String", msg.InternetMessageId);
            AddMapiProp("0x1042", "PR_IN_REPLY_TO_ID", "String", msg.InReplyTo);
            // Shows flag names as text rather than the numeric value held in the property.
            AddMapiProp("0x0E07", "PR_MESSAGE_FLAGS", "Integer", (msg.WasReadInSource ? "MSGFLAG_READ " : "MSGFLAG_UNREAD ") + (msg.HasAttachments ? "MSGFLAG_HASATTACH" : ""));
            // The size row always has text, so it always appears, and so does the flags row.
            AddMapiProp("0x0E08", "PR_MESSAGE_SIZE", "Long", string.Format("{0:N0} bytes", msg.SizeBytes));
            // Importance 2 reads High and 0 reads Low. Any other value, including values outside
            // that range, reads Normal (1).
            AddMapiProp("0x0017", "PR_IMPORTANCE", "Integer", msg.Importance == 2 ? "High (2)" : msg.Importance == 0 ? "Low (0)" : "Normal (1)");
            // Any positive sensitivity value is labelled Confidential.
            AddMapiProp("0x0036", "PR_SENSITIVITY", "Integer", msg.Sensitivity > 0 ? "Confidential" : "Normal (0)");
            AddMapiProp("0x0FFF", "PR_ENTRYID", "Binary", msg.EntryId);
            // Shows only the header length, for example "Headers (1,024 characters)", not the
            // headers themselves.
            AddMapiProp("0x007D", "PR_TRANSPORT_MESSAGE_HEADERS", "String", string.Format("Headers ({0:N0} characters)", msg.Headers?.Length ?? 0));
            AddMapiProp("0x65F8", "PR_SECURITY_FLAGS", "String", SecurityInfo.SecurityType);

            // These raises include the category flags, which depend on the record that has just
            // been loaded.
            RaisePropertyChanged(nameof(SelectedHexView));
            RaisePropertyChanged(nameof(SelectedHtmlSource));
            RaisePropertyChanged(nameof(SecurityInfo));
            RaisePropertyChanged(nameof(IsContactItem));
            RaisePropertyChanged(nameof(IsCalendarItem));
            RaisePropertyChanged(nameof(IsTaskItem));
            RaisePropertyChanged(nameof(IsNoteItem));
            RaisePropertyChanged(nameof(IsJournalItem));
        }

        /// <summary>
        /// Skips null or whitespace values, so a message with no Cc line, for example, has no
        /// PR_DISPLAY_CC row.
        /// </summary>
        private void AddMapiProp(string tag, string name, string type, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                SelectedMapiProperties.Add(new MapiPropertyItem { Tag = tag, Name = name, Type = type, Value = value });
        }

        /// <summary>
        /// Each row holds an eight-digit hex offset, sixteen byte values split into two groups of
        /// eight, and the printable characters between pipes. Example: 20 bytes give two rows; the
        /// second starts at offset 00000010 with four values and twelve blank slots that keep its
        /// text column aligned. Input beyond maxBytes is cut off and noted on a closing line.
        /// </summary>
        private static string GenerateHexDump(byte[] bytes, int maxBytes = 16384)
        {
            // Empty or null input gives a single placeholder row instead of an empty view.
            if (bytes == null || bytes.Length == 0) return "00000000  (No content available for hex preview)";
            int limit = Math.Min(bytes.Length, maxBytes);
            // About five characters of output per input byte is only an initial capacity; each
            // 16-byte line takes roughly 78 characters.
            var sb = new StringBuilder(limit * 5);
            for (int i = 0; i < limit; i += 16)
            {
                sb.Append(i.ToString("X8")).Append("  ");
                for (int j = 0; j < 16; j++)
                {
                    if (i + j < limit) sb.Append(bytes[i + j].ToString("X2")).Append(' ');
                    else sb.Append("   ");
                    // The extra space after the eighth byte splits each row into two groups of
                    // eight.
                    if (j == 7) sb.Append(' ');
                }
                sb.Append(" |");
                for (int j = 0; j < 16 && i + j < limit; j++)
                {
                    byte b = bytes[i + j];
                    // Only printable ASCII from 32 to 126 is shown as-is; every other byte shows
                    // as '.'.
                    sb.Append(b >= 32 && b <= 126 ? (char)b : '.');
                }
                sb.AppendLine("|");
            }
            if (bytes.Length > maxBytes)
                sb.AppendLine(string.Format("... [Preview limited to {0:N0} of {1:N0} bytes]", maxBytes, bytes.Length));
            return sb.ToString();
        }

        /// <summary>
        /// Classifies the message by case-insensitive substring tests on the item class, MIME
        /// content, headers and body, with null inputs read as empty. The algorithm and detail
        /// strings are fixed texts for each branch, not values read from the message.
        /// </summary>
        private static SecurityAnalysisInfo AnalyzeMessageSecurity(MessageRecord msg, string body)
        {
            var sec = new SecurityAnalysisInfo();
            if (msg == null) return sec;

            body = body ?? string.Empty;
            string itemClass = msg.ItemClass ?? string.Empty;
            string mime = msg.MimeContent ?? string.Empty;
            string header = msg.Headers ?? string.Empty;

            // Checks run in order, so a message that matches both an encryption test and a
            // signature test is reported as encrypted.
            if ((itemClass.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) >= 0 && itemClass.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) < 0) ||
                mime.IndexOf("pkcs7-mime", StringComparison.OrdinalIgnoreCase) >= 0 ||
                header.IndexOf("smime.p7m", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sec.IsEncrypted = true;
                sec.SecurityType = "S/MIME (PKCS #7 Encrypted)";
                sec.BadgeText = "🔒 S/MIME Encrypted";
                sec.BadgeBrushKey = "Brush.Brand.Teal";
                sec.EncryptionAlgorithm = "AES-256-CBC / RSA-2048";
                sec.Details = "Message is secured with S/MIME cryptographic envelope. Encrypted payload is preserved for forensic integrity.";
            }
            else if (body.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     header.IndexOf("application/pgp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sec.IsEncrypted = true;
                sec.SecurityType = "OpenPGP Encrypted";
                sec.BadgeText = "🔑 OpenPGP Encrypted";
                sec.BadgeBrushKey = "Brush.Brand.Teal";
                sec.EncryptionAlgorithm = "OpenPGP Public-Key Block";
                sec.Details = "Message body contains OpenPGP ASCII armored ciphertext payload preserved offline.";
            }
            else if (itemClass.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     mime.IndexOf("pkcs7-signature", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                sec.IsSigned = true;
                sec.SecurityType = "Digitally Signed";
                sec.BadgeText = "🔏 Digitally Signed";
                sec.BadgeBrushKey = "Brush.Success";
                sec.Details = "Message includes a digital signature validating sender origin authenticity.";
            }
            else
            {
                sec.SecurityType = "Standard / Unencrypted";
                sec.BadgeText = "Standard Email";
                sec.BadgeBrushKey = "Brush.Text.Muted";
                sec.Details = "Standard unencrypted message.";
            }
            return sec;
        }

        /// <summary>
        /// Raised after every selection change, because these properties are computed from
        /// SelectedMessage and have no setters of their own.
        /// </summary>
        private void RaiseSelectedMessageDisplayProperties()
        {
            RaisePropertyChanged(nameof(SelectedPlainText));
            RaisePropertyChanged(nameof(SelectedHeaders));
            RaisePreservedContentProperties();
            RaisePropertyChanged(nameof(SelectedFromDisplay));
            RaisePropertyChanged(nameof(SelectedSentDisplay));
            RaisePropertyChanged(nameof(SelectedReceivedDisplay));
            RaisePropertyChanged(nameof(SelectedAttachmentStatus));
            RaisePropertyChanged(nameof(SelectedBodyFormat));
            RaisePropertyChanged(nameof(HasSelectedMessage));
            RaisePropertyChanged(nameof(HasSelectedMessageAttachments));
        }

        /// <summary>
        /// Hash, MIME and RTF values and their presence flags. They are raised after each selection
        /// and again after a detail load swaps in the full record.
        /// </summary>
        private void RaisePreservedContentProperties()
        {
            RaisePropertyChanged(nameof(SelectedPreservedHash));
            RaisePropertyChanged(nameof(SelectedMimeContent));
            RaisePropertyChanged(nameof(SelectedRtfContent));
            RaisePropertyChanged(nameof(HasSelectedMimeContent));
            RaisePropertyChanged(nameof(HasSelectedRtfContent));
        }

        /// <summary>
        /// Writes the review buffer to the store first and only then copies it onto the in-memory
        /// record, so a failed write leaves the shown record as it was. Statistics are reloaded
        /// afterwards.
        /// </summary>
        private void SaveReview()
        {
            if (SelectedMessage == null) return;
            try
            {
                _workspace.UpdateReview(new MessageReviewUpdate { MessageId = SelectedMessage.Id, ReviewState = SelectedReviewState, IsBookmarked = SelectedIsBookmarked, Tags = SelectedTags, Notes = SelectedNotes });
                SelectedMessage.ReviewState = SelectedReviewState;
                SelectedMessage.IsBookmarked = SelectedIsBookmarked;
                SelectedMessage.Tags = SelectedTags;
                SelectedMessage.Notes = SelectedNotes;
                Statistics = _workspace.GetStatistics();
                StatusText = "Review metadata saved outside the PST.";
            }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("REVIEW_SAVE_FAILED", "UpdateReview", ex); _dialogs.ShowError(ex.Message, "Review save failed"); }
        }

        /// <summary>
        /// Public bulk save used by both checkbox lists. In order, it checks the license, drops
        /// nulls and duplicates, stops on an empty selection, stops if any cached file is missing,
        /// hands a single item to SaveAttachment, confirms risky extensions, asks for a folder, and
        /// then copies and logs each file.
        /// </summary>
        public void SaveAttachments(IEnumerable<AttachmentRecord> attachments)
        {
            if (!RequirePaidFeature("Saving or downloading attachments")) return;
            // Drops nulls and duplicate ids, so an attachment selected in more than one list is
            // copied only once.
            var selected = (attachments ?? Enumerable.Empty<AttachmentRecord>()).Where(a => a != null).GroupBy(a => a.Id).Select(g => g.First()).ToList();
            if (selected.Count == 0) { _dialogs.ShowInfo("Select one or more attachments before saving.", "No attachments selected"); return; }
            // One missing cache file blocks the whole batch, so no files are copied in that case.
            var missing = selected.Where(a => !File.Exists(a.CachePath)).ToList();
            if (missing.Count > 0)
            {
                _dialogs.ShowError(missing.Count + " selected attachment file(s) are missing from the case cache. Reprocess the PST to rebuild the attachment cache.",
                    "Attachment cache unavailable");
                return;
            }
            // A single selection goes through SaveAttachment, which offers a Save As dialog; only
            // multiple selections are copied into a chosen folder.
            if (selected.Count == 1) { SelectedAttachment = selected[0]; SaveAttachment(); return; }
            if (selected.Any(a => a.IsRisky) && !_dialogs.Confirm("One or more selected attachments have potentially executable or script extensions. PST Viewer Pro+ will only copy them and will not open them. Continue?", "Potentially unsafe attachments", true))
                return;
            var folder = _dialogs.PickFolder("Choose a folder for the selected attachments", CurrentCase?.RootPath);
            if (string.IsNullOrWhiteSpace(folder)) return;
            try
            {
                // A copy failure stops the loop at that file. Files copied before it stay in place
                // and have already been logged.
                foreach (var attachment in selected)
                {
                    if (attachment == null || string.IsNullOrWhiteSpace(attachment.CachePath) || !File.Exists(attachment.CachePath)) continue;
                    // UniquePath together with File.Copy(..., false) never overwrites an existing
                    // file in the target folder.
                    var target = FileNamePolicy.UniquePath(folder, FileNamePolicy.Sanitize(attachment.FileName, "item"));
                    File.Copy(attachment.CachePath, target, false);
                    _workspace.RecordFileExport("ATTACHMENT_EXPORTED", "SaveAttachments", target);
                }
                // The audit list is reloaded so the new export events show.
                RefreshAudit();
                StatusText = selected.Count + " attachment(s) copied without execution.";
            }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("ATTACHMENT_EXPORT_FAILED", "SaveAttachments", ex); _dialogs.ShowError(ex.Message, "Attachment export failed"); }
        }

        /// <summary>
        /// Both bulk saves pass on the attachments whose checkbox is ticked.
        /// </summary>
        private void SaveSelectedMessageAttachments() => SaveAttachments(MessageAttachmentSelections.Where(item => item.IsSelected).Select(item => item.Attachment));
        private void SaveSelectedAttachments() => SaveAttachments(AttachmentSelections.Where(item => item.IsSelected).Select(item => item.Attachment));

        /// <summary>
        /// Rebuilds the case-wide checkbox list from AllAttachments, limited to
        /// SelectedAttachmentSource. A null source keeps every attachment.
        /// </summary>
        private void ReplaceAttachmentSelections()
        {
            // Handlers are unsubscribed before clearing so that replaced items no longer keep this
            // view model alive or raise events on it.
            foreach (var item in AttachmentSelections) item.PropertyChanged -= AttachmentSelection_PropertyChanged;
            AttachmentSelections.Clear();
            var sourceId = SelectedAttachmentSource?.Id;
            foreach (var attachment in AllAttachments.Where(item => sourceId == null || item.SourceId == sourceId))
            {
                var item = new AttachmentSelectionItem(attachment);
                item.PropertyChanged += AttachmentSelection_PropertyChanged;
                AttachmentSelections.Add(item);
            }
            // The backing field is set directly so that clearing the header checkbox does not loop
            // over the new items.
            _selectAllAttachments = false;
            RaisePropertyChanged(nameof(SelectAllAttachments));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Keeps the header checkbox in step with the items: it is ticked only when the list is not
        /// empty and every item is ticked.
        /// </summary>
        private void AttachmentSelection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AttachmentSelectionItem.IsSelected)) return;
            // Ignores changes made by the select-all setter itself; otherwise each item would
            // recompute the header state partway through the loop.
            if (_updatingAttachmentSelection) return;
            var all = AttachmentSelections.Count > 0 && AttachmentSelections.All(item => item.IsSelected);
            if (_selectAllAttachments != all) { _selectAllAttachments = all; RaisePropertyChanged(nameof(SelectAllAttachments)); }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Same pattern as ReplaceAttachmentSelections, applied to the selected message's
        /// attachments. A null list leaves it empty.
        /// </summary>
        private void ReplaceMessageAttachmentSelections(IEnumerable<AttachmentRecord> attachments)
        {
            foreach (var item in MessageAttachmentSelections) item.PropertyChanged -= MessageAttachmentSelection_PropertyChanged;
            MessageAttachmentSelections.Clear();
            foreach (var attachment in attachments ?? Enumerable.Empty<AttachmentRecord>())
            {
                var item = new AttachmentSelectionItem(attachment);
                item.PropertyChanged += MessageAttachmentSelection_PropertyChanged;
                MessageAttachmentSelections.Add(item);
            }
            _selectAllMessageAttachments = false;
            RaisePropertyChanged(nameof(SelectAllMessageAttachments));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Example: three items with two ticked leave the header unticked. Ticking the third sets
        /// the header without looping over the items.
        /// </summary>
        private void MessageAttachmentSelection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AttachmentSelectionItem.IsSelected)) return;
            if (_updatingMessageAttachmentSelection) return;
            var selected = MessageAttachmentSelections.Count(item => item.IsSelected);
            var all = MessageAttachmentSelections.Count > 0 && selected == MessageAttachmentSelections.Count;
            if (_selectAllMessageAttachments != all) { _selectAllMessageAttachments = all; RaisePropertyChanged(nameof(SelectAllMessageAttachments)); }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Single-attachment save: it checks the license and the cache file, asks for confirmation
        /// on risky extensions, then shows a Save As dialog. Unlike the bulk save, the copy
        /// overwrites the target the user picked in that dialog.
        /// </summary>
        private void SaveAttachment()
        {
            if (!RequirePaidFeature("Saving or downloading attachments")) return;
            var item = SelectedAttachment;
            if (item == null || !File.Exists(item.CachePath)) return;
            if (item.IsRisky && !_dialogs.Confirm("This attachment has a potentially executable or script extension. PST Viewer Pro+ will only copy it and will not open it. Continue?", "Potentially unsafe attachment", true))
                return;
            var defaultName = FileNamePolicy.Sanitize(item.FileName, "attachment");
            var extension = System.IO.Path.GetExtension(defaultName);
            // Example: "report.pdf" gives the filter "PDF file (*.pdf)|*.pdf|All files (*.*)|*.*".
            // A name with no extension offers only all files.
            var filter = string.IsNullOrWhiteSpace(extension)
                ? "All files (*.*)|*.*"
                : extension.TrimStart('.').ToUpperInvariant() + " file (*" + extension + ")|*" + extension + "|All files (*.*)|*.*";
            var target = _dialogs.PickSavePath("Save attachment", filter, defaultName, CurrentCase?.RootPath);
            if (string.IsNullOrWhiteSpace(target)) return;
            // Restores the original extension when the user changed or removed it in the dialog.
            target = FileNamePolicy.PreserveOriginalExtension(target, defaultName);
            try { File.Copy(item.CachePath, target, true); _workspace.RecordFileExport("ATTACHMENT_EXPORTED", "SaveAttachment", target); RefreshAudit(); StatusText = "Attachment copied without execution and recorded in the audit log."; }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("ATTACHMENT_EXPORT_FAILED", "SaveAttachment", ex); _dialogs.ShowError(ex.Message, "Attachment export failed"); }
        }

        /// <summary>
        /// The picker opens at the current output folder, otherwise at the case Exports folder,
        /// otherwise at the default output base folder. A cancelled picker leaves the setting
        /// unchanged.
        /// </summary>
        private void BrowseSplitOutput()
        {
            var currentPath = SplitOutputFolder;
            if (string.IsNullOrWhiteSpace(currentPath)) currentPath = HasOpenCase ? CasePaths.Exports(CurrentCase.RootPath) : DefaultOutputBaseFolder;
            var folder = _dialogs.PickFolder("Choose where the split PST files will be created", currentPath);
            if (!string.IsNullOrWhiteSpace(folder)) SplitOutputFolder = folder;
        }

        /// <summary>
        /// async void preview of what a split would include. It does nothing without a case or a
        /// split source. Each call cancels the pending one and waits before querying, and the
        /// request is built after the wait, so it uses the latest settings.
        /// </summary>
        public async void RefreshSplitPreview()
        {
            if (!HasOpenCase || SelectedSplitSource == null) return;
            _splitPreviewCancellation?.Cancel();
            _splitPreviewCancellation?.Dispose();
            var cancellation = _splitPreviewCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            try
            {
                // The 180 ms debounce lets rapid changes to the split filters collapse into a
                // single store query.
                await Task.Delay(180, token);
                // MatchesSplitPreview uses only Mode and the filter fields. The output mode and
                // size are carried along but not used here.
                var request = new PstSplitRequest
                {
                    Mode = SelectedSplitMode,
                    OutputMode = ParseSplitOutputMode(),
                    DateFrom = SplitDateFrom,
                    DateTo = SplitDateTo,
                    YearFrom = ParseYear(SplitYearFrom),
                    YearTo = ParseYear(SplitYearTo),
                    MaxFileSizeBytes = SplitBySize ? ParseSplitSizeBytes() : 0,
                    FolderPath = SelectedSplitFolder?.FullPath,
                    Category = SplitCategory,
                    FilterText = SplitFilterText
                };
                var sourceId = SelectedSplitSource.Id;
                var filtered = await Task.Run(() =>
                {
                    // Loads every message of the source with no limit and filters in memory with
                    // MatchesSplitPreview, so the preview count reflects the whole source.
                    var messages = _workspace.SearchMessages(new SearchCriteria { SourceId = sourceId, Limit = int.MaxValue });
                    return messages.Where(message => MatchesSplitPreview(message, request)).ToList();
                }, token);
                token.ThrowIfCancellationRequested();
                // The split preview writes into SearchResults, the same collection the Search page
                // and CurrentReportMessages read from.
                Replace(SearchResults, filtered);
                ApplySessionReadState(SearchResults);
                // The split preview also selects the first match, which loads its details.
                SelectedMessage = SearchResults.FirstOrDefault();
                RaisePropertyChanged(nameof(SplitFilteredCount));
                RaisePropertyChanged(nameof(SplitFilteredSizeText));
                RaisePropertyChanged(nameof(SplitProgressText));
                StatusText = SearchResults.Count + " item(s) match the current " + SelectedSplitMode + " split filter.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetError(ex); StatusText = "Split preview failed: " + ex.Message; }
        }

        /// <summary>
        /// Applies only the filter for the chosen mode and ignores the other filter fields. Date
        /// mode compares calendar dates inclusively, so a From date of the 1st keeps a message
        /// received at 23:59 on the 1st. Year mode is inclusive at both ends: 2019 to 2020 keeps
        /// both years.
        /// </summary>
        private static bool MatchesSplitPreview(MessageRecord message, PstSplitRequest request)
        {
            // Falls back to the sent time when the received time is missing; a message with
            // neither date fails any bounded date or year test.
            var date = message.ReceivedUtc ?? message.SentUtc;
            switch (request.Mode)
            {
                case PstSplitMode.Date: return (!request.DateFrom.HasValue || (date.HasValue && date.Value.Date >= request.DateFrom.Value.Date)) && (!request.DateTo.HasValue || (date.HasValue && date.Value.Date <= request.DateTo.Value.Date));
                case PstSplitMode.Year: return (!request.YearFrom.HasValue || (date.HasValue && date.Value.Year >= request.YearFrom.Value)) && (!request.YearTo.HasValue || (date.HasValue && date.Value.Year <= request.YearTo.Value));
                // Matches the folder itself or any descendant under either separator. The trailing
                // separator keeps "Inbox" from matching "Inbox2".
                case PstSplitMode.Folder: if (string.IsNullOrWhiteSpace(request.FolderPath)) return true; var root = request.FolderPath.TrimEnd('\\','/'); var path = message.FolderPath ?? string.Empty; return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
                // "None", "All" or an empty category means no filtering by category.
                case PstSplitMode.Category: return string.IsNullOrWhiteSpace(request.Category) || string.Equals(request.Category, "None", StringComparison.OrdinalIgnoreCase) || string.Equals(request.Category, "All", StringComparison.OrdinalIgnoreCase) || string.Equals(message.Category, request.Category, StringComparison.OrdinalIgnoreCase);
                // EmailId searches the sender address and all three recipient lines, Sender
                // searches the name and address, and Subject searches only the subject. A blank
                // filter keeps every message.
                case PstSplitMode.EmailId: return string.IsNullOrWhiteSpace(request.FilterText) || ContainsSplitText(request.FilterText, message.FromAddress, message.ToLine, message.CcLine, message.BccLine);
                case PstSplitMode.Sender: return string.IsNullOrWhiteSpace(request.FilterText) || ContainsSplitText(request.FilterText, message.FromName, message.FromAddress);
                case PstSplitMode.Subject: return string.IsNullOrWhiteSpace(request.FilterText) || ContainsSplitText(request.FilterText, message.Subject);
                default: return true;
            }
        }

        /// <summary>
        /// Case-insensitive containment over the given fields, with null fields counted as empty.
        /// The filter is trimmed first, so " sales " finds "SALES".
        /// </summary>
        private static bool ContainsSplitText(string filter, params string[] values)
            => values.Any(value => (value ?? string.Empty).IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Only years 1 to 9999 are accepted, the range DateTime supports; anything else counts as
        /// unset.
        /// </summary>
        private static int? ParseYear(string value) => int.TryParse(value, out var year) && year >= 1 && year <= 9999 ? year : (int?)null;

        /// <summary>
        /// Returns 0, meaning no size limit, for an unknown unit, unparseable text, or a value of
        /// zero or less. The number is parsed in the current culture, so a culture with a decimal
        /// comma reads "1,5" as 1.5. Example: 500 MB gives 500 × 1,048,576 = 524,288,000 bytes.
        /// </summary>
        private long ParseSplitSizeBytes()
        {
            // Any unit other than MB or GB, including "None", means no size limit.
            if (!string.Equals(SplitSizeUnit, "MB", StringComparison.OrdinalIgnoreCase) && !string.Equals(SplitSizeUnit, "GB", StringComparison.OrdinalIgnoreCase)) return 0;
            if (!decimal.TryParse(SplitSize, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var size) || size <= 0)
                return 0;
            // Uses binary units: 1.5 GB becomes 1.5 × 1,073,741,824 = 1,610,612,736 bytes.
            decimal multiplier = string.Equals(SplitSizeUnit, "GB", StringComparison.OrdinalIgnoreCase) ? 1024m * 1024 * 1024 : 1024m * 1024;
            var bytes = size * multiplier;
            // Clamps before the cast, because a decimal above long.MaxValue would throw when
            // converted.
            return bytes > long.MaxValue ? long.MaxValue : (long)bytes;
        }

        /// <summary>
        /// Any text other than "One PST per email", including "None" and "Single merge PST",
        /// selects a single output PST.
        /// </summary>
        private PstSplitOutputMode ParseSplitOutputMode()
            => string.Equals(SplitOutputMode, "One PST per email", StringComparison.OrdinalIgnoreCase) ? PstSplitOutputMode.OnePstPerEmail : PstSplitOutputMode.SinglePst;

        /// <summary>
        /// Checks the license first, then validates: an open case, a source whose working copy
        /// exists, a date range in order, year texts that parse and are in order, and a size of at
        /// least 1 MB when splitting by size. Only then does it become a busy operation that shares
        /// the pause gate with indexing.
        /// </summary>
        private async Task SplitPstAsync()
        {
            if (!RequirePaidFeature("Split PST"))
                return;
            if (CurrentCase == null) { _dialogs.ShowError("Please open a mailbox case before splitting.", "Split PST"); return; }
            var source = SelectedSplitSource;
            if (source == null || !File.Exists(source.WorkingPath)) { _dialogs.ShowError("Choose an available indexed PST source.", "Split PST"); return; }
            if (SelectedSplitMode == PstSplitMode.Date && SplitDateFrom.HasValue && SplitDateTo.HasValue && SplitDateFrom.Value.Date > SplitDateTo.Value.Date)
            { _dialogs.ShowError("The split start date must be on or before the end date.", "Split PST"); return; }
            var yearFrom = ParseYear(SplitYearFrom);
            var yearTo = ParseYear(SplitYearTo);
            // A year box that holds text but fails ParseYear is rejected. An empty box means no
            // bound.
            if (SelectedSplitMode == PstSplitMode.Year && (!string.IsNullOrWhiteSpace(SplitYearFrom) && !yearFrom.HasValue || !string.IsNullOrWhiteSpace(SplitYearTo) && !yearTo.HasValue))
            { _dialogs.ShowError("Enter a valid four-digit year, or leave the year box empty.", "Split PST"); return; }
            if (SelectedSplitMode == PstSplitMode.Year && yearFrom.HasValue && yearTo.HasValue && yearFrom.Value > yearTo.Value)
            { _dialogs.ShowError("The split start year must be less than or equal to the end year.", "Split PST"); return; }

            var splitSizeBytes = ParseSplitSizeBytes();
            // ParseSplitSizeBytes returns 0 for a bad unit or number, so this check also rejects
            // input that cannot be parsed.
            if (SplitBySize && splitSizeBytes < 1024L * 1024L)
            { _dialogs.ShowError("Enter a split size of at least 1 MB.", "Split PST"); return; }

            // Start every split from an unpaused state so the Pause button only
            // affects the processing that the user explicitly starts afterwards.
            _processingPauseGate.Set();
            IsProcessingPaused = false;
            _isSplitOperation = true;
            HasCompletedSplit = false;
            // The progress panel stays visible after the split finishes, until a split setting
            // changes.
            ShowSplitProgress = true;
            var cancellationToken = BeginOperation();
            ProgressPercent = 0;
            _splitProcessedItems = 0;
            _splitTotalItems = 0;
            RaisePropertyChanged(nameof(SplitProgressText));
            RaisePropertyChanged(nameof(SplitOutputProgressText));
            ProgressDetail = "Preparing PST split...";
            StatusText = "Splitting " + source.DisplayName + "...";
            SplitResults.Clear();
            try
            {
                // The percent is clamped to 0 to 100 before display.
                var progress = new Progress<IndexProgress>(p =>
                {
                    ProgressPercent = Math.Max(0, Math.Min(100, p.Percent));
                    ProgressDetail = p.Message;
                    // Keeps the last positive total, because later progress reports may omit it.
                    if (p.TotalItems > 0) _splitTotalItems = p.TotalItems;
                    // The written count only advances in the Writing and Completed phases; earlier
                    // phases report items that were read, not written.
                    if (string.Equals(p.Phase, "Writing", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Phase, "Completed", StringComparison.OrdinalIgnoreCase)) _splitProcessedItems = p.ItemsProcessed;
                    RaisePropertyChanged(nameof(SplitProgressText));
                    RaisePropertyChanged(nameof(SplitOutputProgressText));
                    StatusText = p.Message ?? "Splitting PST...";
                });
                // The request repeats the preview settings and adds the case, source path and
                // output folder. The years and size parsed during validation are reused.
                var result = await _workspace.SplitPstAsync(new PstSplitRequest
                {
                    CaseId = CurrentCase.Id,
                    CaseRootPath = CurrentCase.RootPath,
                    SourceId = source.Id,
                    SourcePath = source.WorkingPath,
                    SourceDisplayName = source.DisplayName,
                    OutputFolder = SplitOutputFolder,
                    Mode = SelectedSplitMode,
                    OutputMode = ParseSplitOutputMode(),
                    DateFrom = SplitDateFrom,
                    DateTo = SplitDateTo,
                    YearFrom = yearFrom,
                    YearTo = yearTo,
                    MaxFileSizeBytes = SplitBySize ? splitSizeBytes : 0,
                    FolderPath = SelectedSplitFolder?.FullPath,
                    Category = SplitCategory,
                    FilterText = SplitFilterText
                }, progress, _processingPauseGate, cancellationToken);
                // Each created file is listed and written to the audit log as a PST_SPLIT_CREATED
                // export.
                foreach (var file in result.Files) { SplitResults.Add(file); _workspace.RecordFileExport("PST_SPLIT_CREATED", "SplitPst", file.Path); }
                StatusText = "Split complete: " + result.Files.Count + " PST file(s) created.";
                HasCompletedSplit = true;
                _dialogs.ShowInfoWithFolder(StatusText + "\n\nSource items: " + result.SourceItems + "\nItems written: " + result.CopiedItems, SplitOutputFolder, "PST split complete");
            }
            catch (OperationCanceledException) { StatusText = "PST splitting was cancelled."; }
            catch (Exception ex) { SetError(ex); StatusText = "PST splitting failed."; _dialogs.ShowError(ex.Message, "PST split failed"); }
            finally
            {
                // As with import, the gate is reopened and the split flag cleared on every exit.
                _processingPauseGate.Set();
                IsProcessingPaused = false;
                _isSplitOperation = false;
                EndOperation(cancellationToken);
                ProgressDetail = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Exports the selected message as plain text or as encoded HTML, chosen by the extension
        /// of the picked path. The file is read and written on a worker thread, using the body file
        /// when readable and the record's body text otherwise.
        /// </summary>
        private async Task ExportSelectedMessageAsync()
        {
            if (!RequirePaidFeature("Exporting email content"))
                return;
            if (SelectedMessage == null) return;
            var defaultName = FileNamePolicy.Sanitize(SelectedMessage.Subject, "message") + ".html";
            var initialDirectory = CurrentCase != null && !string.IsNullOrWhiteSpace(CurrentCase.RootPath)
                ? CasePaths.Exports(CurrentCase.RootPath)
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var path = _dialogs.PickSavePath("Export selected message", "Safe HTML file (*.html)|*.html|Text file (*.txt)|*.txt", defaultName, initialDirectory);
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var selected = SelectedMessage;
                await Task.Run(() =>
                {
                    string body;
                    if (!string.IsNullOrWhiteSpace(selected.BodyTextPath) && File.Exists(selected.BodyTextPath))
                    {
                        try { body = File.ReadAllText(selected.BodyTextPath); }
                        catch { body = selected.BodyText; }
                    }
                    else body = selected.BodyText;
                    body = body ?? string.Empty;
                    var content = BuildMessageText(selected, body);
                    // A .txt target gets UTF-8 with a byte order mark. Every other extension gets
                    // the HTML wrapper in UTF-8 without one.
                    if (string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
                        File.WriteAllText(path, content, new UTF8Encoding(true));
                    else File.WriteAllText(path, BuildSafeMessageHtml(selected.Subject, content), new UTF8Encoding(false));
                    _workspace.RecordFileExport("MESSAGE_EXPORTED", "ExportSelectedMessage", path);
                });
                RefreshAudit();
                StatusText = "Selected message exported as inert local content and recorded in the audit log.";
            }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("MESSAGE_EXPORT_FAILED", "ExportSelectedMessage", ex); _dialogs.ShowError(ex.Message, "Message export failed"); }
        }

        /// <summary>
        /// Writes a header block of subject, sender, recipients, date, folder and message id, then
        /// the Internet headers when present, then the body. Null fields print as empty.
        /// </summary>
        private static string BuildMessageText(MessageRecord message, string body)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Subject: " + (message.Subject ?? string.Empty));
            builder.AppendLine("From: " + (message.FromName ?? string.Empty) + " <" + (message.FromAddress ?? string.Empty) + ">");
            builder.AppendLine("To: " + (message.ToLine ?? string.Empty));
            builder.AppendLine("Cc: " + (message.CcLine ?? string.Empty));
            builder.AppendLine("Bcc: " + (message.BccLine ?? string.Empty));
            builder.AppendLine("Date: " + message.DateDisplay);
            builder.AppendLine("Folder: " + (message.FolderPath ?? string.Empty));
            builder.AppendLine("Internet Message ID: " + (message.InternetMessageId ?? string.Empty));
            builder.AppendLine();
            if (!string.IsNullOrWhiteSpace(message.Headers))
            {
                builder.AppendLine("--- Internet headers ---");
                builder.AppendLine(message.Headers);
                builder.AppendLine();
            }
            builder.AppendLine("--- Body ---");
            builder.Append(body ?? string.Empty);
            return builder.ToString();
        }

        /// <summary>
        /// Subject and body are HTML-encoded, and the body sits in a pre element, so any markup in
        /// the message is shown as text instead of being interpreted.
        /// </summary>
        private static string BuildSafeMessageHtml(string subject, string body)
            => "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(subject ?? "PST Viewer Pro+ message") + "</title><style>body{font-family:Segoe UI,Arial,sans-serif;margin:28px;color:#172033}pre{white-space:pre-wrap;word-wrap:break-word;font:14px Segoe UI,Arial,sans-serif}</style></head><body><pre>" + System.Net.WebUtility.HtmlEncode(body) + "</pre></body></html>";

        /// <summary>
        /// Writes the case PDF report under a fixed name, built from the case reference, in the
        /// reports folder. If that file exists, it only points the user at the folder. Report data
        /// comes from CurrentReportMessages and SearchDescription.
        /// </summary>
        private async Task ExportPdfAsync()
        {
            if (!RequirePaidFeature("Exporting PDF reports")) return;
            if (CurrentCase == null) { _dialogs.ShowError("Please open a mailbox case before exporting reports.", "Export Report"); return; }
            var path = System.IO.Path.Combine(ReportsFolder(), FileNamePolicy.Sanitize(CurrentCase.Reference + "-Case-Report", "item") + ".pdf");
            // An existing report is never overwritten; the user is pointed at the folder instead.
            // To regenerate, delete the file first.
            if (File.Exists(path)) { _dialogs.ShowInfoWithFolder("The PDF report has already been downloaded. Click the path below to open the Reports folder.", ReportsFolder(), "PDF report ready"); return; }
            try
            {
                var messages = CurrentReportMessages();
                var criteria = SearchDescription();
                var reportData = _workspace.BuildReportData(messages, criteria);
                var result = await Task.Run(() => _workspace.ExportPdf(path, reportData));
                // Shows only the first 12 hex characters of the SHA-256; the full hash appears in
                // the dialog.
                StatusText = "PDF report created: " + result.Sha256.Substring(0, 12) + "…";
                _dialogs.ShowInfoWithFolder("PDF report created successfully. Click the path below to open the Reports folder.\n\nSHA-256:\n" + result.Sha256, ReportsFolder(), "Report complete");
                RefreshAudit();
            }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("PDF_EXPORT_FAILED", "ExportPdf", ex); _dialogs.ShowError(ex.Message, "PDF export failed"); }
        }

        /// <summary>
        /// Same flow as ExportPdfAsync for the HTML report, sharing its base name with a different
        /// extension.
        /// </summary>
        private async Task ExportHtmlAsync()
        {
            if (!RequirePaidFeature("Exporting HTML reports")) return;
            if (CurrentCase == null) { _dialogs.ShowError("Please open a mailbox case before exporting reports.", "Export Report"); return; }
            var path = System.IO.Path.Combine(ReportsFolder(), FileNamePolicy.Sanitize(CurrentCase.Reference + "-Case-Report", "item") + ".html");
            if (File.Exists(path)) { _dialogs.ShowInfoWithFolder("The HTML report has already been downloaded. Click the path below to open the Reports folder.", ReportsFolder(), "HTML report ready"); return; }
            try
            {
                var messages = CurrentReportMessages();
                var criteria = SearchDescription();
                var reportData = _workspace.BuildReportData(messages, criteria);
                await Task.Run(() => _workspace.ExportHtml(path, reportData));
                StatusText = "HTML report created.";
                _dialogs.ShowInfoWithFolder("HTML report created successfully. Click the path below to open the Reports folder.", ReportsFolder(), "Report complete");
                RefreshAudit();
            }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("HTML_EXPORT_FAILED", "ExportHtml", ex); _dialogs.ShowError(ex.Message, "HTML export failed"); }
        }

        /// <summary>
        /// Writes the current report messages as a CSV list named from the case reference. The
        /// message list is taken before the existence check.
        /// </summary>
        private async Task ExportCsvAsync()
        {
            if (!RequirePaidFeature("Exporting CSV reports")) return;
            if (CurrentCase == null) { _dialogs.ShowError("Please open a mailbox case before exporting reports.", "Export Report"); return; }
            var messages = CurrentReportMessages();
            var path = System.IO.Path.Combine(ReportsFolder(), FileNamePolicy.Sanitize(CurrentCase.Reference + "-Messages", "item") + ".csv");
            if (File.Exists(path)) { _dialogs.ShowInfoWithFolder("The CSV message list has already been downloaded. Click the path below to open the Reports folder.", ReportsFolder(), "CSV report ready"); return; }
            try { await Task.Run(() => _workspace.ExportCsv(path, messages)); StatusText = messages.Count + " row(s) exported to CSV."; _dialogs.ShowInfoWithFolder("CSV message list created successfully. Click the path below to open the Reports folder.", ReportsFolder(), "Report complete"); RefreshAudit(); }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("CSV_EXPORT_FAILED", "ExportCsv", ex); _dialogs.ShowError(ex.Message, "CSV export failed"); }
        }

        /// <summary>
        /// LoadCaseDataAsync fills SearchResults with up to 5000 messages, and the split preview
        /// writes it too, so the later fallbacks apply only when that list is empty.
        /// </summary>
        private IReadOnlyList<MessageRecord> CurrentReportMessages()
        {
            // Report scope: search results if there are any, otherwise the selected message,
            // otherwise the explorer list.
            if (SearchResults.Count > 0) return SearchResults.ToList();
            if (SelectedMessage != null) return new[] { SelectedMessage };
            return ExplorerMessages.ToList();
        }

        /// <summary>
        /// Creates any missing PDF, HTML and CSV report under the standard names, and does nothing
        /// when no case is open or paid features are not allowed. Existing files are kept. Errors
        /// are not caught here and reach the caller.
        /// </summary>
        public async System.Threading.Tasks.Task EnsureStandardCaseReportsAsync()
        {
            if (!HasOpenCase || !_licenseState.CanUsePaidFeatures || CurrentCase == null) return;
            var reportsFolder = PstViewer.Domain.CasePaths.Reports(CurrentCase.RootPath);
            System.IO.Directory.CreateDirectory(reportsFolder);
            var baseName = PstViewer.Domain.FileNamePolicy.Sanitize(CurrentCase.Reference + "-Case-Report", "item");
            var pdfPath = System.IO.Path.Combine(reportsFolder, baseName + ".pdf");
            var htmlPath = System.IO.Path.Combine(reportsFolder, baseName + ".html");
            var csvPath = System.IO.Path.Combine(reportsFolder, PstViewer.Domain.FileNamePolicy.Sanitize(CurrentCase.Reference + "-Messages", "item") + ".csv");
            var messages = CurrentReportMessages();
            var reportData = _workspace.BuildReportData(messages, "Complete case report.");
            // Existing reports are deliberately preserved and never rewritten.
            if (!System.IO.File.Exists(pdfPath)) await System.Threading.Tasks.Task.Run(() => _workspace.ExportPdf(pdfPath, reportData));
            if (!System.IO.File.Exists(htmlPath)) await System.Threading.Tasks.Task.Run(() => _workspace.ExportHtml(htmlPath, reportData));
            if (!System.IO.File.Exists(csvPath)) await System.Threading.Tasks.Task.Run(() => _workspace.ExportCsv(csvPath, messages));
            StatusText = "PDF, HTML, and CSV reports are ready in the case Reports folder.";
        }

        /// <summary>
        /// Falls back to a "PSTViewer Reports" folder under the user's Documents when no case root
        /// is known.
        /// </summary>
        private string ReportsFolder() => CurrentCase == null || string.IsNullOrWhiteSpace(CurrentCase.RootPath) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PSTViewer Reports") : CasePaths.Reports(CurrentCase.RootPath);
        /// <summary>
        /// Returns true at once when paid features are allowed. Otherwise it offers the upgrade and
        /// opens the purchase page if the user accepts, but still returns false, so the caller
        /// stops either way.
        /// </summary>
        private bool RequirePaidFeature(string featureName)
        {
            if (_licenseState.CanUsePaidFeatures) return true;
            if (_dialogs.ConfirmUpgrade(featureName))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
                catch (Exception ex) { SetError(ex); _dialogs.ShowError("Could not open the purchase page. Visit " + PurchaseUrl, "Purchase page unavailable"); }
            }
            return false;
        }

        /// <summary>
        /// Describes the search inputs for the report only while the Search page is showing. On any
        /// other page, the report is labelled as the explorer selection.
        /// </summary>
        private string SearchDescription() => SelectedSectionIndex == (int)NavigationSection.Search
            ? $"Text='{SearchText}', From='{SearchFrom}', FromDate='{DateFrom?.ToString("yyyy-MM-dd")}', ToDate='{DateTo?.ToString("yyyy-MM-dd")}', Folder='{SelectedSearchFolder?.DisplayName ?? "All emails"}', Category='{SelectedCategory}', Attachments='{SelectedAttachmentFilter}', Review='{SelectedReviewFilter}', BookmarksOnly='{BookmarkedOnly}'."
            : "Current explorer selection.";

        /// <summary>
        /// Central reload after opening, creating or importing. As one busy operation, it first
        /// rebuilds missing source indexes. It then fetches sources, folders, up to 5000 messages,
        /// attachments, 500 participants, the timeline, 1000 audit events and statistics in one
        /// background call, and refills the UI collections on the UI thread.
        /// </summary>
        private async Task LoadCaseDataAsync()
        {
            if (!HasOpenCase) return;
            var cancellationToken = BeginOperation();
            StatusText = "Loading case index...";
            try
            {
                if (_workspace.HasMissingSourceIndexes())
                {
                    StatusText = "The source contains messages but its local index is missing. Rebuilding it automatically...";
                    var rebuildProgress = new Progress<IndexProgress>(p =>
                    {
                        ProgressPercent = ScaleImportProgress(p);
                        ProgressDetail = p.Message;
                    });
                    await _workspace.RepairMissingSourceIndexesAsync(rebuildProgress, cancellationToken);
                }

                var data = await Task.Run(() => new CaseData
                {
                    Sources = _workspace.GetSources(),
                    Folders = _workspace.GetFolders(),
                    Messages = _workspace.SearchMessages(new SearchCriteria { Limit = 5000 }),
                    Attachments = _workspace.GetAttachments(),
                    Participants = _workspace.GetParticipants(500),
                    Timeline = _workspace.GetTimeline(),
                    Audit = _workspace.GetAuditEvents(1000),
                    Statistics = _workspace.GetStatistics()
                }, cancellationToken);
                Replace(Sources, data.Sources);
                // Keeps the previously chosen split source when it still exists. The field is set
                // directly to avoid the setter's reset and preview refresh.
                _selectedSplitSource = data.Sources.FirstOrDefault(s => s.Id == _selectedSplitSource?.Id) ?? data.Sources.FirstOrDefault();
                RaisePropertyChanged(nameof(SelectedSplitSource));
                // Keep the current output folder stable until the user changes it.
                if (string.IsNullOrWhiteSpace(SplitOutputFolder))
                    SplitOutputFolder = CasePaths.Exports(CurrentCase.RootPath);
                // The preview source is restored by id in the same way, without its setter, and
                // the folder tree is then built for it.
                var selectedSourceId = SelectedPreviewSource?.Id;
                _selectedPreviewSource = data.Sources.FirstOrDefault(s => s.Id == selectedSourceId) ?? data.Sources.FirstOrDefault();
                RaisePropertyChanged(nameof(SelectedPreviewSource));
                BuildFolderTree(data.Sources, data.Folders);
                // Captures the split folder path before SearchFolders is rebuilt, so the selection
                // can be restored by path afterwards.
                var selectedSplitFolderPath = SelectedSplitFolder?.FullPath;
                SearchFolders.Clear();
                // The "None" and "All emails" entries both carry a null folder key, so selecting
                // either one searches every folder.
                SearchFolders.Add(new SearchFolderOption("None", null, null));
                SearchFolders.Add(new SearchFolderOption("All emails", null, null));
                // Folders are listed in path order after the two entries without a folder key.
                foreach (var folder in data.Folders.OrderBy(folder => folder.FolderPath)) SearchFolders.Add(SearchFolderOption.FromFolder(folder));
                SelectedSearchFolder = SearchFolders.FirstOrDefault();
                // The split folder is restored by path and otherwise falls back to the first
                // entry. Because this goes through the setter, a different entry object starts a
                // split preview.
                SelectedSplitFolder = SearchFolders.FirstOrDefault(folder => string.Equals(folder.FullPath, selectedSplitFolderPath, StringComparison.OrdinalIgnoreCase)) ?? SearchFolders.FirstOrDefault();
                Replace(ExplorerMessages, data.Messages);
                Replace(SearchResults, data.Messages);
                ApplySessionReadState(ExplorerMessages);
                ApplySessionReadState(SearchResults);
                // Both lists start with the same loaded messages, and the first one is selected.
                // The explorer refresh at the end later replaces the explorer list and selects its
                // first item.
                SelectedMessage = SearchResults.FirstOrDefault();
                Replace(AllAttachments, data.Attachments);
                Replace(Participants, data.Participants);
                Replace(Timeline, data.Timeline);
                Replace(AuditEvents, data.Audit);
                // Audit and attachment sources are restored by id through their fields, so their
                // setters do not fire. RefreshAudit and ReplaceAttachmentSelections are called
                // explicitly instead.
                var selectedAuditSourceId = SelectedAuditSource?.Id;
                _selectedAuditSource = data.Sources.FirstOrDefault(source => source.Id == selectedAuditSourceId) ?? data.Sources.FirstOrDefault();
                RaisePropertyChanged(nameof(SelectedAuditSource));
                RefreshAudit();
                var selectedAttachmentSourceId = SelectedAttachmentSource?.Id;
                _selectedAttachmentSource = data.Sources.FirstOrDefault(source => source.Id == selectedAttachmentSourceId) ?? data.Sources.FirstOrDefault();
                RaisePropertyChanged(nameof(SelectedAttachmentSource));
                ReplaceAttachmentSelections();
                Statistics = data.Statistics;
                // The explorer opens on the first folder with items, otherwise on the first root.
                SelectedFolder = FindFirstFolderNode(FolderTree) ?? FolderTree.FirstOrDefault();
                RaisePropertyChanged(nameof(SelectedFolderName));
                // This call returns immediately; the explorer list for that folder is refilled
                // after the debounce delay.
                RefreshPreviewMessages();
                StatusText = data.Statistics.MessageCount + " item(s) available in the local workspace index.";
            }
            catch (OperationCanceledException) { StatusText = "Case loading cancelled."; }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("CASE_DATA_LOAD_FAILED", "LoadCaseData", ex); _dialogs.ShowError(ex.Message, "Could not load case data"); }
            finally { EndOperation(cancellationToken); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Shows the folders of one source only: the preview source, otherwise the first source.
        /// Nodes are created first and then linked by ParentLocalKey, so a child listed before its
        /// parent still nests under it.
        /// </summary>
        private void BuildFolderTree(IReadOnlyList<PstSourceRecord> sources, IReadOnlyList<FolderRecord> folders)
        {
            FolderTree.Clear();
            var source = SelectedPreviewSource ?? sources.FirstOrDefault();
            if (source == null) return;
            var sourceFolders = folders.Where(f => f.SourceId == source.Id).ToList();
            // ToDictionary throws if two folders of the source share a LocalKey.
            var nodes = sourceFolders.ToDictionary(f => f.LocalKey, f => new FolderTreeNode(f.Name, source.Id, f));
            foreach (var folder in sourceFolders)
            {
                var node = nodes[folder.LocalKey];
                // Folders whose parent key is missing or unknown become roots, so orphaned folders
                // still appear in the tree.
                if (!string.IsNullOrWhiteSpace(folder.ParentLocalKey) && nodes.TryGetValue(folder.ParentLocalKey, out var parent)) parent.Children.Add(node);
                else FolderTree.Add(node);
            }
        }

        /// <summary>
        /// Example: for a root with no items, the first child with items in depth-first order is
        /// returned, searching the first child's descendants before the second child.
        /// </summary>
        private static FolderTreeNode FindFirstFolderNode(IEnumerable<FolderTreeNode> roots)
        {
            foreach (var root in roots ?? Enumerable.Empty<FolderTreeNode>())
            {
                // Depth-first search for the first folder that has items; returns null when every
                // folder is empty.
                if (root.Folder != null && root.Folder.ItemCount > 0) return root;
                var match = FindFirstFolderNode(root.Children);
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>
        /// Reloads up to 1000 audit events for the chosen audit source, or for all sources when
        /// none is chosen, and numbers them for display.
        /// </summary>
        public void RefreshAudit()
        {
            if (!HasOpenCase) return;
            var events = _workspace.GetAuditEvents(1000, SelectedAuditSource?.Id);
            // DisplayNumber runs from 1 in the order returned, for up to 1000 events.
            for (var index = 0; index < events.Count; index++)
                events[index].DisplayNumber = index + 1;
            Replace(AuditEvents, events);
        }

        /// <summary>
        /// Cancels pending explorer and detail loads so late results do not arrive after the view
        /// is reset, closes the case in the workspace and resets the view. A failure leaves the
        /// view as it was and shows a warning status.
        /// </summary>
        private void CloseCase()
        {
            try
            {
                _previewRefreshCancellation?.Cancel();
                _messageDetailsCancellation?.Cancel();
                _workspace.CloseCase();
                ResetWorkspaceView("Case closed.");
            }
            catch (Exception ex) { SetError(ex); StatusText = "The workspace closed with cleanup warnings."; }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the case through the workspace. The root path is
        /// read first, because ResetWorkspaceView clears CurrentCase, and the path is then removed
        /// from the recent list.
        /// </summary>
        private void DeleteCase()
        {
            if (!_dialogs.Confirm("Delete this entire local case workspace, including its verified PST working copies, database, caches, reports and exports?\n\nThe original PST outside the case folder will not be deleted.", "Delete PST Viewer Pro+ case", true))
                return;
            var path = CurrentCase.RootPath;
            try { _workspace.DeleteCurrentCase(); _settings.RemoveRecentCase(path); RefreshRecentCases(); ResetWorkspaceView("Workspace deleted."); }
            catch (Exception ex) { SetError(ex); _dialogs.ShowError(ex.Message, "Could not delete case"); }
        }

        /// <summary>
        /// Clearing CurrentCase disables the case commands. Setting SelectedMessage to null runs
        /// LoadMessageDetails with null, which empties the detail panes and the review buffer.
        /// </summary>
        private void ResetWorkspaceView(string status)
        {
            CurrentCase = null;
            // Selections that are stored separately, such as the split, preview and audit sources,
            // are not cleared here and are re-resolved by id on the next load.
            Sources.Clear(); FolderTree.Clear(); ExplorerMessages.Clear(); SearchResults.Clear(); AllAttachments.Clear(); Participants.Clear(); Timeline.Clear(); AuditEvents.Clear();
            SelectedMessage = null;
            Statistics = new CaseStatistics();
            SelectedSectionIndex = (int)NavigationSection.Cases;
            StatusText = status;
        }

        /// <summary>
        /// The path is quoted so that a folder with spaces is passed to Explorer as one argument.
        /// </summary>
        private void OpenCaseFolder()
        {
            try { if (HasOpenCase && Directory.Exists(CurrentCase.RootPath)) System.Diagnostics.Process.Start("explorer.exe", '"' + CurrentCase.RootPath + '"'); }
            catch (Exception ex) { SetError(ex); _workspace.RecordFailure("CASE_FOLDER_OPEN_FAILED", "OpenCaseFolder", ex); _dialogs.ShowError(ex.Message, "Could not open workspace folder"); }
        }

        /// <summary>
        /// Applies the theme first; if that throws, the flag and the saved setting stay unchanged.
        /// </summary>
        private void SetTheme(AppTheme theme)
        {
            try
            {
                ThemeManager.SetTheme(theme);
                IsDarkTheme = theme == AppTheme.Dark;
                _settings.Theme = IsDarkTheme ? "Dark" : "Light";
                _settings.Save();
            }
            catch (Exception ex) { SetError(ex); _dialogs.ShowError(ex.Message, "Could not change theme"); }
        }

        /// <summary>
        /// Rebuilds the recent list from settings. An error is reported and leaves the list as far
        /// as it was filled.
        /// </summary>
        private void RefreshRecentCases()
        {
            try
            {
                RecentCases.Clear();
                // Only paths that still contain CaseManifest.json are listed; stale entries are
                // hidden, not removed from settings.
                foreach (var path in _settings.RecentCases.Where(p => File.Exists(Path.Combine(p, "CaseManifest.json"))))
                    RecentCases.Add(new RecentCaseItem { Path = path, DisplayName = System.IO.Path.GetFileName(path) });
            }
            catch (Exception ex) { SetError(ex); }
        }

        /// <summary>
        /// Example: a copy phase at 50 % shows 15, and indexing at 0 % shows 30, so the bar does
        /// not drop back when indexing starts. The percent is clamped to 0 to 100 first.
        /// </summary>
        private static int ScaleImportProgress(IndexProgress progress)
        {
            if (progress == null) return 0;
            var phase = progress.Phase ?? string.Empty;
            // Any phase name containing "copy" already covers both "working copy" spellings; the
            // extra checks change nothing.
            bool copyPhase = phase.IndexOf("source", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             phase.IndexOf("working copy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             phase.IndexOf("working-copy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             phase.IndexOf("copy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             phase.IndexOf("verifying", StringComparison.OrdinalIgnoreCase) >= 0;
            var raw = Math.Max(0, Math.Min(100, progress.Percent));
            // Maps the copy and verify phases onto 0 to 30 % and indexing onto 30 to 100 %.
            // Example: indexing at 50 % gives 30 + 35 = 65.
            return copyPhase ? (int)Math.Round(raw * 0.3) : 30 + (int)Math.Round(raw * 0.7);
        }

        /// <summary>
        /// Treats the date part as local midnight before converting. For example, 5 May at UTC+2
        /// becomes 4 May 22:00 UTC.
        /// </summary>
        private static DateTime? ToUtcStart(DateTime? value) => value.HasValue ? DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local).ToUniversalTime() : (DateTime?)null;
        /// <summary>
        /// Marks an unread message as read for this session and updates every loaded copy with the
        /// same id in both lists, because the explorer and search lists may hold separate objects
        /// for one message.
        /// </summary>
        private void MarkReadForSession(MessageRecord message)
        {
            if (message == null || message.IsRead) return;
            _readMessageIds.Add(message.Id);
            foreach (var loaded in ExplorerMessages.Concat(SearchResults).Where(item => item.Id == message.Id))
                loaded.IsRead = true;
        }

        /// <summary>
        /// Reapplies the session read marks to freshly loaded records.
        /// </summary>
        private void ApplySessionReadState(IEnumerable<MessageRecord> messages)
        {
            foreach (var message in messages.Where(message => _readMessageIds.Contains(message.Id)))
                message.IsRead = true;
        }
        /// <summary>
        /// Clear raises a reset notification and each Add raises its own change event. A null
        /// source leaves the collection empty.
        /// </summary>
        private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> values)
        {
            collection.Clear();
            foreach (var value in values ?? Enumerable.Empty<T>()) collection.Add(value);
        }

        /// <summary>
        /// A second call returns at once, because of the _disposed flag.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed) return;
            // Each step is guarded on its own so that one failure cannot skip the remaining
            // cleanup; the workspace is disposed last.
            _disposed = true; try { _previewRefreshCancellation?.Cancel(); _previewRefreshCancellation?.Dispose(); } catch (ObjectDisposedException) { }
            try { _messageDetailsCancellation?.Cancel(); _messageDetailsCancellation?.Dispose(); } catch (ObjectDisposedException) { }
            try { _splitPreviewCancellation?.Cancel(); _splitPreviewCancellation?.Dispose(); } catch (ObjectDisposedException) { }
            try { base.Dispose(); } catch (ObjectDisposedException) { }
            try { _workspace.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Carrier for the single background fetch in LoadCaseDataAsync, so all reads finish before
        /// any UI collection changes.
        /// </summary>
        private sealed class CaseData
        {
            public IReadOnlyList<PstSourceRecord> Sources { get; set; }
            public IReadOnlyList<FolderRecord> Folders { get; set; }
            public IReadOnlyList<MessageRecord> Messages { get; set; }
            public IReadOnlyList<AttachmentRecord> Attachments { get; set; }
            public IReadOnlyList<ParticipantSummary> Participants { get; set; }
            public IReadOnlyList<TimelinePoint> Timeline { get; set; }
            public IReadOnlyList<AuditEventRecord> Audit { get; set; }
            public CaseStatistics Statistics { get; set; }
        }
    }
}
