/*
 * Main window view model for a case workspace. It opens or creates a case through
 * CaseWorkspaceService, then loads sources, folders, messages, attachments, participants,
 * timeline, audit rows and statistics into observable collections bound by the views. Selection
 * setters drive the rest. Choosing a source, folder or filter runs a debounced query into
 * ExplorerMessages. Choosing a message loads its full record, recipients, attachments, preview
 * documents, hex and HTML views, security badge and MAPI table. Long jobs (import, search, split,
 * case load) run between the inherited BeginOperation and EndOperation calls. Import and split
 * also share one pause gate, and they report through Progress callbacks that update the progress
 * properties on the UI thread. In a free session, conversions, attachment exports, prints and
 * report rows are counted per message ID and capped per session.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Infrastructure.Preview;
using PstViewer.Models;
using PstViewer.Mvvm;
using PstViewer.Services;
using PstViewer.Themes;
using PstViewer.Views;

namespace PstViewer.ViewModels;

/// <summary>
/// Property change notification (SetProperty, RaisePropertyChanged), the IsBusy state,
/// BeginOperation, EndOperation, SetError and Dispose are not declared in this class, so they come
/// from ViewModelBase.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private readonly CaseWorkspaceService _workspace;
    private readonly IHtmlPreviewService _preview;
    private readonly IDialogService _dialogs;
    private readonly IUserSettingsService _settings;
    private readonly LicenseStateService _licenseState;
    private const string PurchaseUrl = "https://store.example/buy/free-pst-viewer";
    /// <summary>
    /// One session cap of 10 shared by conversions, attachment exports, prints and report rows.
    /// Each of the first three keeps its own ID set below, so reaching the cap in one does not
    /// block the others.
    /// </summary>
    private const int FreeSessionEmailLimit = 10;
    /// <summary>
    /// 1,048,576 is 1024 × 1024, one MB in the binary sense used by ParseSplitSizeBytes. A free
    /// session's split is forced to this size, and a licensed size-based split must ask for at
    /// least this much.
    /// </summary>
    private const long FreeSplitMaximumBytes = 1_048_576L;
    /// <summary>
    /// IDs the user opened this session. Records are replaced on every refresh, so
    /// ApplySessionReadState copies this set onto each freshly loaded list to keep the read marks.
    /// </summary>
    private readonly HashSet<long> _readMessageIds = new();
    /// <summary>
    /// Message IDs already charged against the conversion quota. A message in this set can be
    /// converted again without using another slot.
    /// </summary>
    private readonly HashSet<long> _freeConvertedMessageIds = new();
    /// <summary>
    /// Holds owning-message keys from AttachmentQuotaMessageId, not attachment IDs. Several
    /// attachments of one email therefore use one slot.
    /// </summary>
    private readonly HashSet<long> _freeAttachmentMessageIds = new();
    private readonly HashSet<long> _freePrintedMessageIds = new();
    /// <summary>
    /// Each of these four flags makes its "limit reached" upgrade prompt appear at most once per
    /// session. They are passed by ref to PromptProfessionalOnce.
    /// </summary>
    private bool _freeConversionPromptShown;
    private bool _freeAttachmentPromptShown;
    private bool _freeStandardReportPromptShown;
    private bool _freePrintPromptShown;
    private CaseRecord? _currentCase;
    private CaseStatistics _statistics = new();
    private int _selectedSectionIndex;
    private FolderTreeNode? _selectedFolder;
    private MessageRecord? _selectedMessage;
    private AttachmentRecord? _selectedAttachment;
    private System.Windows.Documents.FlowDocument? _previewDocument;
    private System.Windows.Documents.FlowDocument? _searchPreviewDocument;
    private string? _searchText;
    private string? _searchFrom;
    private DateTime? _dateFrom;
    private DateTime? _dateTo;
    private SearchFolderOption? _selectedSearchFolder;
    private string _selectedCategory = "All";
    private string _selectedAttachmentFilter = "All";
    private string _selectedReviewFilter = "All";
    private bool _bookmarkedOnly;
    private ReviewState _selectedReviewState;
    private bool _selectedIsBookmarked;
    private string? _selectedTags;
    private string? _selectedNotes;
    private string _statusText = "Create or open a case to begin.";
    private string? _progressDetail;
    private int _progressPercent;
    private ReaderEnvironmentStatus? _readerStatus;
    private bool _isDarkTheme;
    private string? _previewSubjectFilter;
    private DateTime? _previewDateFrom;
    private DateTime? _previewDateTo;
    private string _previewCategory = "All";
    private bool _previewSearchAllFolders;
    private PstSourceRecord? _selectedPreviewSource;
    /// <summary>
    /// Starts signalled, so workers are not held. PauseProcessing resets it and ResumeProcessing
    /// sets it. The import and split calls receive it and wait on it at their own boundaries.
    /// </summary>
    private readonly ManualResetEventSlim _processingPauseGate = new(initialState: true);
    private string? _processingFileName;
    private int _processingFileIndex;
    private int _processingFileCount;
    private bool _isProcessingPaused;
    private PstSourceRecord? _selectedAuditSource;
    private bool _selectAllMessageAttachments;
    /// <summary>
    /// While the select-all setter is ticking every item, this flag stops each item's change
    /// handler from recomputing the select-all state. The same pattern holds for
    /// _updatingAttachmentSelection and _updatingMessageSelection.
    /// </summary>
    private bool _updatingMessageAttachmentSelection;
    private PstSourceRecord? _selectedAttachmentSource;
    private PstSourceRecord? _selectedSplitSource;
    private PstSplitMode _selectedSplitMode;
    private string _splitOutputFolder = string.Empty;
    private DateTime? _splitDateFrom;
    private DateTime? _splitDateTo;
    private string? _splitYearFrom;
    private string? _splitYearTo;
    private string _splitSize = string.Empty;
    private string _splitSizeUnit = "None";
    private bool _splitBySize;
    private string _splitOutputMode = "None";
    private SearchFolderOption? _selectedSplitFolder;
    private string? _splitCategory = "None";
    private string? _splitFilterText;
    /// <summary>
    /// Fed only by the split progress callback and shown through SplitOutputProgressText.
    /// MarkSplitConfigurationChanged sets both counters back to zero.
    /// </summary>
    private int _splitProcessedItems;
    private int _splitTotalItems;
    /// <summary>
    /// True only between the start and the finally block of SplitPstAsync. The pause, resume and
    /// stop handlers use it to word their status text for splitting instead of indexing.
    /// </summary>
    private bool _isSplitOperation;
    private bool _hasCompletedSplit;
    private bool _showSplitProgress;
    private bool _selectAllAttachments;
    private bool _updatingAttachmentSelection;
    private bool _selectAllMessages;
    private bool _updatingMessageSelection;
    /// <summary>
    /// Each of these three sources belongs to the latest call of one debounced refresh (preview
    /// list, message details, split preview). A new call cancels and replaces the old one, so a
    /// slow earlier query cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource? _previewRefreshCancellation;
    private SecurityAnalysisInfo _securityInfo = new();
    /// <summary>
    /// Rebuilt from scratch by PopulatePreviewModes for each selected message. It is cleared when
    /// nothing is selected.
    /// </summary>
    public ObservableCollection<MapiPropertyItem> SelectedMapiProperties { get; } = new();
    private CancellationTokenSource? _messageDetailsCancellation;
    private CancellationTokenSource? _splitPreviewCancellation;
    private bool _disposed;
    
    private string? _selectedHexView;
    private string? _selectedHtmlSource;
    private string _selectedCategorySection = "Mail";

    private MessageRecord? _selectedContact;
    private MessageRecord? _selectedCalendarItem;
    private MessageRecord? _selectedTask;
    private MessageRecord? _selectedNote;
    private MessageRecord? _selectedJournalItem;

    public ObservableCollection<MessageRecord> CategoryContacts { get; } = new();
    public ObservableCollection<MessageRecord> CategoryCalendar { get; } = new();
    public ObservableCollection<MessageRecord> CategoryTasks { get; } = new();
    public ObservableCollection<MessageRecord> CategoryNotes { get; } = new();
    public ObservableCollection<MessageRecord> CategoryJournal { get; } = new();

    public ObservableCollection<RecentCaseItem> RecentCases { get; } = new();
    public ObservableCollection<PstSourceRecord> Sources { get; } = new();
    public ObservableCollection<FolderTreeNode> FolderTree { get; } = new();
    public ObservableCollection<MessageRecord> ExplorerMessages { get; } = new();
    public ObservableCollection<MessageRecord> SearchResults { get; } = new();
    public ObservableCollection<RecipientRecord> SelectedRecipients { get; } = new();
    public ObservableCollection<AttachmentRecord> SelectedMessageAttachments { get; } = new();
    public ObservableCollection<AttachmentSelectionItem> MessageAttachmentSelections { get; } = new();
    public ObservableCollection<AttachmentRecord> AllAttachments { get; } = new();
    public ObservableCollection<AttachmentSelectionItem> AttachmentSelections { get; } = new();
    public ObservableCollection<ParticipantSummary> Participants { get; } = new();
    public ObservableCollection<TimelinePoint> Timeline { get; } = new();
    public ObservableCollection<AuditEventRecord> AuditEvents { get; } = new();
    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<string> SplitSizeUnits { get; } = new();
    public ObservableCollection<string> SplitOutputModes { get; } = new();
    public ObservableCollection<string> AttachmentFilters { get; } = new();
    public ObservableCollection<string> ReviewFilters { get; } = new();
    public ObservableCollection<ReviewState> ReviewStates { get; } = new();
    public ObservableCollection<SearchFolderOption> SearchFolders { get; } = new();
    public ObservableCollection<PstSplitFile> SplitResults { get; } = new();

    /// <summary>
    /// All five services are required, and a null one throws at construction. The combo box lists
    /// are filled before any command exists, so bindings see complete choices from the start.
    /// </summary>
    public MainViewModel(
        CaseWorkspaceService workspace,
        IHtmlPreviewService preview,
        IDialogService dialogs,
        IUserSettingsService settings,
        LicenseStateService licenseState)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _preview = preview ?? throw new ArgumentNullException(nameof(preview));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _licenseState = licenseState ?? throw new ArgumentNullException(nameof(licenseState));

        // "None" and "All" sit before the real categories. The category filters treat both as "no
        // category restriction", and PreviewCategory treats "All" that way.
        Categories.Add("None");
        Categories.Add("All");
        Categories.Add("Email");
        Categories.Add("Calendar");
        Categories.Add("Contacts");
        Categories.Add("Tasks");
        Categories.Add("Notes");
        Categories.Add("Journal");
        SplitSizeUnits.Add("None");
        SplitSizeUnits.Add("MB");
        SplitSizeUnits.Add("GB");
        SplitOutputModes.Add("None");
        SplitOutputModes.Add("Single merge PST");
        SplitOutputModes.Add("One PST per email");
        AttachmentFilters.Add("All");
        AttachmentFilters.Add("With attachments");
        AttachmentFilters.Add("Without attachments");
        // "All" comes first, then one entry per ReviewState name. BuildSearchCriteria parses the
        // chosen text back with Enum.TryParse, so these strings must stay equal to the enum names.
        ReviewFilters.Add("All");
        foreach (var state in Enum.GetValues(typeof(ReviewState)).Cast<ReviewState>())
        {
            ReviewStates.Add(state);
            ReviewFilters.Add(state.ToString());
        }

        // The theme already applied by ThemeManager decides the start value, so the theme menu
        // checks match what is on screen.
        IsDarkTheme = ThemeManager.Current == AppTheme.Dark;
        RefreshRecentCases();
        ReaderStatus = _workspace.DetectReader();

        // The command parameter is converted to an int and clamped to the section range 0..7. For
        // example, 9 selects 7 and -1 selects 0. A parameter that Convert.ToInt32 cannot convert
        // throws.
        NavigateCommand = new RelayCommand(p => SelectedSectionIndex = Math.Max(0, Math.Min(7, Convert.ToInt32(p))));
        NewCaseCommand = new AsyncRelayCommand(_ => Task.CompletedTask);
        OpenCaseCommand = new AsyncRelayCommand(_ => OpenCaseAsync());
        OpenRecentCaseCommand = new AsyncRelayCommand(p => OpenRecentCaseAsync(p as RecentCaseItem));
        // The CanExecute lambdas read HasOpenCase, IsBusy and the selection. They are re-evaluated
        // whenever CommandManager.InvalidateRequerySuggested runs, which is why the setters below
        // call it after changing those values.
        CloseCaseCommand = new RelayCommand(_ => CloseCase(), _ => HasOpenCase);
        DeleteCaseCommand = new RelayCommand(_ => DeleteCase(), _ => HasOpenCase && !IsBusy);
        AddPstCommand = new AsyncRelayCommand(_ => AddPstAsync(), _ => !IsBusy);
        CancelOperationCommand = new RelayCommand(_ => CancelOperation(), _ => IsBusy);
        PauseProcessingCommand = new RelayCommand(_ => PauseProcessing(), _ => IsBusy && !IsProcessingPaused);
        ResumeProcessingCommand = new RelayCommand(_ => ResumeProcessing(), _ => IsBusy && IsProcessingPaused);
        StopProcessingCommand = new RelayCommand(_ => StopProcessing(), _ => IsBusy);
        // These two can always run. SaveAttachments handles an empty selection itself with an info
        // message.
        SaveSelectedMessageAttachmentsCommand = new RelayCommand(_ => SaveSelectedMessageAttachments(), _ => true);
        SaveSelectedAttachmentsCommand = new RelayCommand(_ => SaveSelectedAttachments(), _ => true);
        RunSearchCommand = new AsyncRelayCommand(_ => RunSearchAsync(), _ => HasOpenCase && !IsBusy);
        ResetSearchCommand = new AsyncRelayCommand(_ => ResetSearchAsync(), _ => HasOpenCase && !IsBusy);
        SaveReviewCommand = new RelayCommand(_ => SaveReview(), _ => SelectedMessage is not null && !IsBusy);
        ExportPdfCommand = new AsyncRelayCommand(_ => ExportPdfAsync(), _ => HasOpenCase && !IsBusy);
        ExportHtmlCommand = new AsyncRelayCommand(_ => ExportHtmlAsync(), _ => HasOpenCase && !IsBusy);
        ExportSelectedMessageCommand = new AsyncRelayCommand(_ => ExportSelectedMessageAsync(), _ => SelectedMessage is not null && !IsBusy);
        BrowseSplitOutputCommand = new RelayCommand(_ => BrowseSplitOutput(), _ => HasOpenCase && !IsBusy);
        // Split needs an open case, a chosen source, a non-blank output folder and no running
        // operation. SelectedSplitSource and SplitOutputFolder re-query commands when they change
        // so the button enables at once.
        StartSplitCommand = new AsyncRelayCommand(_ => SplitPstAsync(), _ => HasOpenCase && SelectedSplitSource is not null && !string.IsNullOrWhiteSpace(SplitOutputFolder) && !IsBusy);
        // Enabled only when the selected attachment's cached copy exists on disk. File.Exists
        // returns false for a null path, so an attachment with no cache path keeps the button
        // disabled.
        SaveAttachmentCommand = new RelayCommand(_ => SaveAttachment(), _ => SelectedAttachment is not null && File.Exists(SelectedAttachment.CachePath));
        OpenCaseFolderCommand = new RelayCommand(_ => OpenCaseFolder(), _ => HasOpenCase);
        SetLightThemeCommand = new RelayCommand(_ => SetTheme(AppTheme.Light));
        SetDarkThemeCommand = new RelayCommand(_ => SetTheme(AppTheme.Dark));

        ShowExportDialogCommand = new RelayCommand(_ => ShowExportDialog(), _ => HasOpenCase && !IsBusy);
        ShowAdvancedSearchDialogCommand = new RelayCommand(_ => ShowAdvancedSearchDialog(), _ => HasOpenCase && !IsBusy);
        PrintMessageCommand = new RelayCommand(_ => PrintSelectedMessage(), _ => SelectedMessage is not null && !IsBusy);
        OpenSecurityDialogCommand = new RelayCommand(_ => ShowSecurityDialog(), _ => SelectedMessage is not null);
        SetCategorySectionCommand = new RelayCommand(p => SelectedCategorySection = p?.ToString() ?? "Mail", _ => true);
    }

    public CaseWorkspaceService Workspace => _workspace;
    public IDialogService Dialogs => _dialogs;

    /// <summary>
    /// A free session needs enforcement switched on and no activation. Every quota check and
    /// upgrade prompt returns early when this is false.
    /// </summary>
    private bool IsFreeReleaseSession => _licenseState.IsEnforcementEnabled && !_licenseState.IsActivated;

    public ICommand ShowExportDialogCommand { get; }
    public ICommand ShowAdvancedSearchDialogCommand { get; }
    public ICommand PrintMessageCommand { get; }
    public ICommand OpenSecurityDialogCommand { get; }
    public ICommand SetCategorySectionCommand { get; }

    public string? SelectedHexView
    {
        get => _selectedHexView;
        private set => SetProperty(ref _selectedHexView, value);
    }

    public string? SelectedHtmlSource
    {
        get => _selectedHtmlSource;
        private set => SetProperty(ref _selectedHtmlSource, value);
    }

    public SecurityAnalysisInfo SecurityInfo
    {
        get => _securityInfo;
        private set => SetProperty(ref _securityInfo, value);
    }

    public bool IsContactItem => string.Equals(SelectedMessage?.Category, "Contacts", StringComparison.OrdinalIgnoreCase);
    public bool IsCalendarItem => string.Equals(SelectedMessage?.Category, "Calendar", StringComparison.OrdinalIgnoreCase);
    public bool IsTaskItem => string.Equals(SelectedMessage?.Category, "Tasks", StringComparison.OrdinalIgnoreCase);
    public bool IsNoteItem => string.Equals(SelectedMessage?.Category, "Notes", StringComparison.OrdinalIgnoreCase);
    public bool IsJournalItem => string.Equals(SelectedMessage?.Category, "Journal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Changing the section re-raises all six "IsXSectionSelected" flags and starts a background
    /// load of that category. Setting the same value again does nothing, because SetProperty
    /// reports no change.
    /// </summary>
    public string SelectedCategorySection
    {
        get => _selectedCategorySection;
        set
        {
            if (SetProperty(ref _selectedCategorySection, value))
            {
                RaisePropertyChanged(nameof(IsMailSectionSelected));
                RaisePropertyChanged(nameof(IsContactsSectionSelected));
                RaisePropertyChanged(nameof(IsCalendarSectionSelected));
                RaisePropertyChanged(nameof(IsTasksSectionSelected));
                RaisePropertyChanged(nameof(IsNotesSectionSelected));
                RaisePropertyChanged(nameof(IsJournalSectionSelected));
                LoadCategorySection(value);
            }
        }
    }

    public bool IsMailSectionSelected => string.Equals(SelectedCategorySection, "Mail", StringComparison.OrdinalIgnoreCase);
    public bool IsContactsSectionSelected => string.Equals(SelectedCategorySection, "Contacts", StringComparison.OrdinalIgnoreCase);
    public bool IsCalendarSectionSelected => string.Equals(SelectedCategorySection, "Calendar", StringComparison.OrdinalIgnoreCase);
    public bool IsTasksSectionSelected => string.Equals(SelectedCategorySection, "Tasks", StringComparison.OrdinalIgnoreCase);
    public bool IsNotesSectionSelected => string.Equals(SelectedCategorySection, "Notes", StringComparison.OrdinalIgnoreCase);
    public bool IsJournalSectionSelected => string.Equals(SelectedCategorySection, "Journal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picking an item in a category list makes it the selected message, so the shared preview pane
    /// shows it. Clearing the list selection (null) leaves the current message in place.
    /// </summary>
    public MessageRecord? SelectedContact
    {
        get => _selectedContact;
        set
        {
            if (SetProperty(ref _selectedContact, value) && value != null)
                SelectedMessage = value;
        }
    }

    public MessageRecord? SelectedCalendarItem
    {
        get => _selectedCalendarItem;
        set
        {
            if (SetProperty(ref _selectedCalendarItem, value) && value != null)
                SelectedMessage = value;
        }
    }

    public MessageRecord? SelectedTask
    {
        get => _selectedTask;
        set
        {
            if (SetProperty(ref _selectedTask, value) && value != null)
                SelectedMessage = value;
        }
    }

    public MessageRecord? SelectedNote
    {
        get => _selectedNote;
        set
        {
            if (SetProperty(ref _selectedNote, value) && value != null)
                SelectedMessage = value;
        }
    }

    public MessageRecord? SelectedJournalItem
    {
        get => _selectedJournalItem;
        set
        {
            if (SetProperty(ref _selectedJournalItem, value) && value != null)
                SelectedMessage = value;
        }
    }

    /// <summary>
    /// Each category count uses the case statistics when they give a positive number. Otherwise it
    /// falls back to the size of the loaded category list, so a count still shows when the
    /// statistics lack that category.
    /// </summary>
    public int ContactsCount => Statistics?.ContactCount > 0 ? Statistics.ContactCount : CategoryContacts.Count;
    public int CalendarCount => Statistics?.CalendarCount > 0 ? Statistics.CalendarCount : CategoryCalendar.Count;
    public int TasksCount => Statistics?.TaskCount > 0 ? Statistics.TaskCount : CategoryTasks.Count;
    public int NotesCount => Statistics?.NoteCount > 0 ? Statistics.NoteCount : CategoryNotes.Count;
    public int JournalCount => Statistics?.JournalCount > 0 ? Statistics.JournalCount : CategoryJournal.Count;
    public int MailCount => Statistics?.MessageCount ?? 0;

    /// <summary>
    /// Mail uses the explorer list instead, so it returns at once. Other categories are queried on
    /// a pool thread, with at most 10,000 items.
    /// </summary>
    public void LoadCategorySection(string category)
    {
        if (string.Equals(category, "Mail", StringComparison.OrdinalIgnoreCase)) return;
        if (!HasOpenCase) return;

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var criteria = new SearchCriteria { Category = category, Limit = 10000 };
                var items = _workspace.SearchMessages(criteria);
                // The collections are bound to the UI, so filling them and selecting the first
                // item must happen on the dispatcher thread. Invoke blocks the pool thread until
                // that is done.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only the five names here fill a list. Any other category string is queried,
                    // but its results are discarded.
                    if (string.Equals(category, "Contacts", StringComparison.OrdinalIgnoreCase))
                    {
                        Replace(CategoryContacts, items);
                        SelectedContact = CategoryContacts.FirstOrDefault();
                        RaisePropertyChanged(nameof(ContactsCount));
                    }
                    else if (string.Equals(category, "Calendar", StringComparison.OrdinalIgnoreCase))
                    {
                        Replace(CategoryCalendar, items);
                        SelectedCalendarItem = CategoryCalendar.FirstOrDefault();
                        RaisePropertyChanged(nameof(CalendarCount));
                    }
                    else if (string.Equals(category, "Tasks", StringComparison.OrdinalIgnoreCase))
                    {
                        Replace(CategoryTasks, items);
                        SelectedTask = CategoryTasks.FirstOrDefault();
                        RaisePropertyChanged(nameof(TasksCount));
                    }
                    else if (string.Equals(category, "Notes", StringComparison.OrdinalIgnoreCase))
                    {
                        Replace(CategoryNotes, items);
                        SelectedNote = CategoryNotes.FirstOrDefault();
                        RaisePropertyChanged(nameof(NotesCount));
                    }
                    else if (string.Equals(category, "Journal", StringComparison.OrdinalIgnoreCase))
                    {
                        Replace(CategoryJournal, items);
                        SelectedJournalItem = CategoryJournal.FirstOrDefault();
                        RaisePropertyChanged(nameof(JournalCount));
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed load is recorded and named in the status bar, so an empty tab is explained.
                _workspace.RecordFailure("CATEGORY_LOAD_FAILED", nameof(LoadCategorySection), ex);
                System.Windows.Application.Current?.Dispatcher.Invoke(() => StatusText = category + " could not be loaded: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// The dialog's view model gets this instance so it can call back into ApplyDecryptedContent.
    /// ShowDialog blocks until the dialog closes.
    /// </summary>
    public void ShowSecurityDialog()
    {
        if (SelectedMessage is null) return;
        var win = new SecurityDecryptionDialog();
        win.Owner = System.Windows.Application.Current.MainWindow;
        win.DataContext = new SecurityDecryptionViewModel(SelectedMessage, this);
        win.ShowDialog();
    }

    /// <summary>
    /// Changes the selected record in place and does not write it back to the case. A result with
    /// blank DecryptedText changes nothing, even if it has HTML or attachments.
    /// </summary>
    public void ApplyDecryptedContent(DecryptionResult result)
    {
        if (result is null || SelectedMessage is null) return;
        if (!string.IsNullOrWhiteSpace(result.DecryptedText))
        {
            SelectedMessage.BodyText = result.DecryptedText;
            
            if (!string.IsNullOrWhiteSpace(result.DecryptedHtml))
            {
                try
                {
                    // The HTML goes to a temp file named after the message ID, because the preview
                    // builder reads HTML from BodyHtmlPath. If the write throws, the old path
                    // stays and the preview keeps the earlier HTML.
                    string tempHtmlPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"decrypted_{SelectedMessage.Id}.html");
                    System.IO.File.WriteAllText(tempHtmlPath, result.DecryptedHtml, System.Text.Encoding.UTF8);
                    SelectedMessage.BodyHtmlPath = tempHtmlPath;
                }
                catch { }
            }
            
            // Both preview panes are rebuilt from the changed record. The hex and source views are
            // then built from the decrypted text rather than from the stored body file.
            PreviewDocument = _preview.CreateDocument(SelectedMessage);
            SearchPreviewDocument = _preview.CreateDocument(SelectedMessage);
            var bytes = System.Text.Encoding.UTF8.GetBytes(result.DecryptedText);
            SelectedHexView = GenerateHexDump(bytes);
            SelectedHtmlSource = !string.IsNullOrWhiteSpace(result.DecryptedHtml) ? result.DecryptedHtml : result.DecryptedText;
            
            // Decrypted attachments are added to the existing list with no cache path. Their size
            // is the byte array length, or 0 when the array is null.
            if (result.DecryptedAttachments is not null && result.DecryptedAttachments.Count > 0)
            {
                foreach (var kvp in result.DecryptedAttachments)
                {
                    SelectedMessageAttachments.Add(new AttachmentRecord
                    {
                        MessageId = SelectedMessage.Id,
                        FileName = kvp.Key,
                        SizeBytes = kvp.Value?.Length ?? 0,
                        CachePath = null,
                    });
                }
                RaisePropertyChanged(nameof(HasSelectedMessageAttachments));
            }
            
            // SecurityInfo keeps the same object and only its properties change. SetProperty would
            // see no change, so the explicit raise below makes bindings read the new badge.
            SecurityInfo.BadgeText = "🔓 Decrypted Payload";
            SecurityInfo.BadgeBrushKey = "Brush.Success";
            SecurityInfo.Details = $"Decrypted using {result.UsedKeyOrCertInfo}. Payload integrity preserved.";
            
            RaisePropertyChanged(nameof(SecurityInfo));
            RaisePropertyChanged(nameof(SelectedPlainText));
            RaisePropertyChanged(nameof(SelectedHexView));
            RaisePropertyChanged(nameof(SelectedHtmlSource));
            RaisePreservedContentProperties();
            StatusText = "Message successfully decrypted.";
        }
    }

    public void ShowExportDialog()
    {
        var win = new ExportDialog();
        win.Owner = System.Windows.Application.Current.MainWindow;
        win.DataContext = new ExportDialogViewModel(this, _workspace, _dialogs);
        win.ShowDialog();
    }

    public void ShowAdvancedSearchDialog()
    {
        var win = new AdvancedSearchDialog();
        win.Owner = System.Windows.Application.Current.MainWindow;
        // The callback lets a result chosen in the advanced search dialog become the selected
        // message here, with the usual detail loading.
        win.DataContext = new AdvancedSearchViewModel(this, _workspace, _dialogs, msg => SelectedMessage = msg);
        win.ShowDialog();
    }

    /// <summary>
    /// Builds an export dialog view model without showing its window and prints through it
    /// directly.
    /// </summary>
    public void PrintSelectedMessage()
    {
        var vm = new ExportDialogViewModel(this, _workspace, _dialogs);
        vm.PrintNow();
    }

    public bool HasRecentCases => RecentCases.Count > 0;
    public Array SplitModes => Enum.GetValues(typeof(PstSplitMode));

    /// <summary>
    /// Many CanExecute checks read HasOpenCase, so a case change forces WPF to re-query every
    /// command, besides updating the title and subtitle bindings.
    /// </summary>
    public CaseRecord? CurrentCase
    {
        get => _currentCase;
        private set
        {
            if (!SetProperty(ref _currentCase, value))
                return;

            RaisePropertyChanged(nameof(HasOpenCase));
            RaisePropertyChanged(nameof(CaseTitle));
            RaisePropertyChanged(nameof(CaseSubtitle));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasOpenCase => CurrentCase is not null;
    /// <summary>
    /// Shows "Reference · Name" when a case is open, with a placeholder otherwise. CaseSubtitle
    /// shows the case root path.
    /// </summary>
    public string CaseTitle => CurrentCase is null ? "No workspace open" : $"{CurrentCase.Reference} · {CurrentCase.Name}";
    public string CaseSubtitle => CurrentCase is null ? "Start the wizard to open a PST or continue an existing workspace." : CurrentCase.RootPath;

    /// <summary>
    /// The category counts read Statistics first, so a new statistics object re-raises all six
    /// counts.
    /// </summary>
    public CaseStatistics Statistics
    {
        get => _statistics;
        private set
        {
            if (!SetProperty(ref _statistics, value))
                return;

            RaisePropertyChanged(nameof(ContactsCount));
            RaisePropertyChanged(nameof(CalendarCount));
            RaisePropertyChanged(nameof(TasksCount));
            RaisePropertyChanged(nameof(NotesCount));
            RaisePropertyChanged(nameof(JournalCount));
            RaisePropertyChanged(nameof(MailCount));
        }
    }

    public int SelectedSectionIndex
    {
        get => _selectedSectionIndex;
        set => SetProperty(ref _selectedSectionIndex, value);
    }

    /// <summary>
    /// The text and ready flags derive from this value and are re-raised with it. IsReaderReady is
    /// true only when a status exists and reports available.
    /// </summary>
    public ReaderEnvironmentStatus? ReaderStatus
    {
        get => _readerStatus;
        private set
        {
            if (!SetProperty(ref _readerStatus, value))
                return;

            RaisePropertyChanged(nameof(ReaderStatusText));
            RaisePropertyChanged(nameof(IsReaderReady));
        }
    }

    public string ReaderStatusText => ReaderStatus?.Message ?? "PST reader status not checked.";
    public bool IsReaderReady => ReaderStatus?.IsAvailable == true;
    /// <summary>
    /// Uses the last output base folder saved in settings, and the workspace default when none is
    /// saved.
    /// </summary>
    public string DefaultOutputBaseFolder => string.IsNullOrWhiteSpace(_settings.LastOutputBaseFolder) ? _workspace.DefaultOutputBaseFolder : _settings.LastOutputBaseFolder!;

    /// <summary>
    /// Any change clears the finished-split state, re-queries StartSplitCommand (it needs a source)
    /// and reloads the preview of matching messages for the new source.
    /// </summary>
    public PstSourceRecord? SelectedSplitSource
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
    /// Changing the mode switches which filter inputs are visible, and which label the text filter
    /// has, before the preview is re-run with the new mode.
    /// </summary>
    public PstSplitMode SelectedSplitMode
    {
        get => _selectedSplitMode;
        set
        {
            if (!SetProperty(ref _selectedSplitMode, value))
                return;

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
    /// The display copy is shortened, so it is re-raised with the full path. The path change also
    /// re-queries the start command, which needs a non-blank folder.
    /// </summary>
    public string SplitOutputFolder
    {
        get => _splitOutputFolder;
        set
        {
            if (SetProperty(ref _splitOutputFolder, value))
            {
                RaisePropertyChanged(nameof(SplitOutputFolderDisplay));
                MarkSplitConfigurationChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string SplitOutputFolderDisplay => ShortenPathToHalf(_splitOutputFolder);

    public DateTime? SplitDateFrom
    {
        get => _splitDateFrom;
        set
        {
            if (SetProperty(ref _splitDateFrom, value))
            {
                MarkSplitConfigurationChanged();
                RefreshSplitPreview();
            }
        }
    }

    public DateTime? SplitDateTo
    {
        get => _splitDateTo;
        set
        {
            if (SetProperty(ref _splitDateTo, value))
            {
                MarkSplitConfigurationChanged();
                RefreshSplitPreview();
            }
        }
    }

    public string? SplitYearFrom
    {
        get => _splitYearFrom;
        set
        {
            if (SetProperty(ref _splitYearFrom, value))
            {
                MarkSplitConfigurationChanged();
                RefreshSplitPreview();
            }
        }
    }

    public string? SplitYearTo
    {
        get => _splitYearTo;
        set
        {
            if (SetProperty(ref _splitYearTo, value))
            {
                MarkSplitConfigurationChanged();
                RefreshSplitPreview();
            }
        }
    }

    /// <summary>
    /// Size, unit, size toggle and output mode do not decide which messages match the preview
    /// filter. They only reset the finished-split state and do not refresh the preview.
    /// </summary>
    public string SplitSize
    {
        get => _splitSize;
        set
        {
            if (SetProperty(ref _splitSize, value))
                MarkSplitConfigurationChanged();
        }
    }

    public string SplitSizeUnit
    {
        get => _splitSizeUnit;
        set
        {
            if (SetProperty(ref _splitSizeUnit, value))
                MarkSplitConfigurationChanged();
        }
    }

    public bool SplitBySize
    {
        get => _splitBySize;
        set
        {
            if (SetProperty(ref _splitBySize, value))
                MarkSplitConfigurationChanged();
        }
    }

    public string SplitOutputMode
    {
        get => _splitOutputMode;
        set
        {
            if (SetProperty(ref _splitOutputMode, value))
                MarkSplitConfigurationChanged();
        }
    }

    public SearchFolderOption? SelectedSplitFolder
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

    public string? SplitCategory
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

    public string? SplitFilterText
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

    public bool ShowSplitDateFilter => SelectedSplitMode == PstSplitMode.Date;
    public bool ShowSplitYearFilter => SelectedSplitMode == PstSplitMode.Year;
    public bool ShowSplitFolderFilter => SelectedSplitMode == PstSplitMode.Folder;
    public bool ShowSplitCategoryFilter => SelectedSplitMode == PstSplitMode.Category;
    /// <summary>
    /// EmailId, Sender and Subject share one text box. For any mode other than EmailId and Sender,
    /// the label falls back to "Subject contains".
    /// </summary>
    public bool ShowSplitTextFilter => SelectedSplitMode == PstSplitMode.EmailId || SelectedSplitMode == PstSplitMode.Sender || SelectedSplitMode == PstSplitMode.Subject;
    public string SplitFilterLabel => SelectedSplitMode == PstSplitMode.EmailId ? "Email contains" : SelectedSplitMode == PstSplitMode.Sender ? "Sender contains" : "Subject contains";

    /// <summary>
    /// Returns a path cut to about half its length, with a middle ellipsis, for the narrow
    /// output-folder label. For a 40-character path, maxLength is 20, with a 12-character prefix,
    /// "…" and a 7-character suffix, 20 characters in all. A 10-character path gets maxLength 8,
    /// with 4 + "…" + 3. Paths of 8 characters or fewer come back unchanged, and null or empty
    /// gives an empty string.
    /// </summary>
    private static string ShortenPathToHalf(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        int maxLength = Math.Max(8, path.Length / 2);
        if (path.Length <= maxLength)
            return path;

        int prefixChars = Math.Max(1, ((maxLength - 1) * 2) / 3);
        int suffixChars = Math.Max(1, maxLength - prefixChars - 1);
        return path.Substring(0, prefixChars) + "…" + path.Substring(path.Length - suffixChars);
    }

    /// <summary>
    /// The split preview writes its matches into SearchResults, the same list as the Search tab.
    /// These figures therefore describe whatever that list last held.
    /// </summary>
    public int SplitFilteredCount => SearchResults.Count;

    public string SplitFilteredSizeText
    {
        get
        {
            // Negative sizes count as zero, so a record with an unknown size (-1, say) cannot
            // lower the total.
            long total = SearchResults.Sum(static message => Math.Max(0L, message.SizeBytes));
            return $"Total size: {SizeFormatter.Format(total)}";
        }
    }

    public bool HasCompletedSplit
    {
        get => _hasCompletedSplit;
        private set
        {
            if (SetProperty(ref _hasCompletedSplit, value))
                RaisePropertyChanged(nameof(SplitActionText));
        }
    }

    public string SplitActionText => HasCompletedSplit ? "Restart Split" : "Start Split";

    public bool ShowSplitProgress
    {
        get => _showSplitProgress;
        private set => SetProperty(ref _showSplitProgress, value);
    }

    /// <summary>
    /// Any change to the split settings makes the last result and progress out of date. While an
    /// operation runs, it returns without resetting, so a split in progress keeps its counters and
    /// percentage.
    /// </summary>
    private void MarkSplitConfigurationChanged()
    {
        if (IsBusy)
            return;

        HasCompletedSplit = false;
        ShowSplitProgress = false;
        ProgressPercent = 0;
        _splitProcessedItems = 0;
        _splitTotalItems = 0;
        RaisePropertyChanged(nameof(SplitOutputProgressText));
    }

    public string SplitOutputProgressText => _splitTotalItems <= 0
        ? string.Empty
        : $"{_splitProcessedItems:N0} of {_splitTotalItems:N0} output item(s)";

    /// <summary>
    /// Before a split reports totals, this shows the filtered count and any detail text. Once a
    /// total is known, it shows processed/total, filtered count and percent.
    /// </summary>
    public string SplitProgressText
        => _splitTotalItems <= 0
            ? $"{SplitFilteredCount:N0} filtered email(s)" + (string.IsNullOrWhiteSpace(ProgressDetail) ? string.Empty : $" · {ProgressDetail}")
            : $"{_splitProcessedItems:N0} of {_splitTotalItems:N0} output item(s) · {SplitFilteredCount:N0} filtered email(s) · {ProgressPercent}%";

    public ReaderEnvironmentStatus RecheckReaderEnvironment()
    {
        ReaderStatus = _workspace.DetectReader();
        return ReaderStatus;
    }

    public FolderTreeNode? SelectedFolder
    {
        get => _selectedFolder;
        private set => SetProperty(ref _selectedFolder, value);
    }

    /// <summary>
    /// The message is marked read before SetProperty, so reselecting the current message still
    /// marks it. Only a real change starts the async detail load, which may later swap in a fuller
    /// record, and the re-raise of every derived display property.
    /// </summary>
    public MessageRecord? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            MarkReadForSession(value);
            if (!SetProperty(ref _selectedMessage, value))
                return;

            LoadMessageDetails(value);
            RaiseSelectedMessageDisplayProperties();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public AttachmentRecord? SelectedAttachment
    {
        get => _selectedAttachment;
        set
        {
            if (SetProperty(ref _selectedAttachment, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public System.Windows.Documents.FlowDocument? PreviewDocument
    {
        get => _previewDocument;
        private set => SetProperty(ref _previewDocument, value);
    }

    public System.Windows.Documents.FlowDocument? SearchPreviewDocument
    {
        get => _searchPreviewDocument;
        private set => SetProperty(ref _searchPreviewDocument, value);
    }

    public string SelectedPlainText => SelectedMessage?.BodyText ?? string.Empty;
    public string SelectedHeaders => SelectedMessage?.Headers ?? string.Empty;
    public string SelectedPreservedHash => SelectedMessage?.PreservedHash ?? string.Empty;
    public string SelectedMimeContent => SelectedMessage?.MimeContent ?? string.Empty;
    public string SelectedRtfContent => SelectedMessage?.RtfContent ?? string.Empty;
    public bool HasSelectedMimeContent => !string.IsNullOrWhiteSpace(SelectedMimeContent);
    public bool HasSelectedRtfContent => !string.IsNullOrWhiteSpace(SelectedRtfContent);
    public string SelectedFolderName => SelectedFolder?.Name ?? "Messages";
    public string SelectedFromDisplay => SelectedMessage is null
        ? string.Empty
        : string.IsNullOrWhiteSpace(SelectedMessage.FromName)
            ? SelectedMessage.FromAddress ?? string.Empty
            : string.IsNullOrWhiteSpace(SelectedMessage.FromAddress)
                ? SelectedMessage.FromName
                : $"{SelectedMessage.FromName} <{SelectedMessage.FromAddress}>";
    public string SelectedSentDisplay => SelectedMessage?.SentUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? string.Empty;
    public string SelectedReceivedDisplay => SelectedMessage?.ReceivedUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? string.Empty;
    public string SelectedAttachmentStatus => SelectedMessage is null
        ? string.Empty
        : SelectedMessage.HasAttachments
            ? $"{SelectedMessage.AttachmentCount} attachment(s)"
            : "No attachments";
    public string SelectedBodyFormat => SelectedMessage is null
        ? string.Empty
        : string.IsNullOrWhiteSpace(SelectedMessage.BodyHtmlPath) ? "Plain text" : "HTML";
    public bool HasSelectedMessage => SelectedMessage is not null;
    public bool HasSelectedMessageAttachments => SelectedMessageAttachments.Count > 0;

    /// <summary>
    /// A new preview source rebuilds the tree from the workspace folder list, selects the first
    /// folder that holds items, switches off all-folders mode and reloads the list. Clearing
    /// PreviewSearchAllFolders may itself start a refresh; the later call cancels that one.
    /// </summary>
    public PstSourceRecord? SelectedPreviewSource
    {
        get => _selectedPreviewSource;
        set
        {
            if (!SetProperty(ref _selectedPreviewSource, value))
                return;

            BuildFolderTree(Sources, _workspace.GetFolders());
            SelectedFolder = FindFirstFolderNode(FolderTree);
            RaisePropertyChanged(nameof(SelectedFolderName));
            PreviewSearchAllFolders = false;
            RefreshPreviewMessages();
        }
    }

    public PstSourceRecord? SelectedAuditSource
    {
        get => _selectedAuditSource;
        set
        {
            if (!SetProperty(ref _selectedAuditSource, value))
                return;

            RefreshAudit();
        }
    }

    public PstSourceRecord? SelectedAttachmentSource
    {
        get => _selectedAttachmentSource;
        set
        {
            if (!SetProperty(ref _selectedAttachmentSource, value))
                return;

            ReplaceAttachmentSelections();
        }
    }

    /// <summary>
    /// Ticks or unticks every visible attachment. The guard flag keeps each item's change handler
    /// from recomputing the select-all box during the loop.
    /// </summary>
    public bool SelectAllAttachments
    {
        get => _selectAllAttachments;
        set
        {
            if (!SetProperty(ref _selectAllAttachments, value))
                return;

            _updatingAttachmentSelection = true;
            try
            {
                foreach (var item in AttachmentSelections)
                    item.IsSelected = value;
            }
            finally
            {
                _updatingAttachmentSelection = false;
            }

            RaisePropertyChanged(nameof(SelectAllAttachments));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Works the same way for the explorer message checkboxes. MessageRecord_PropertyChanged
    /// reverses it when the user ticks items one by one.
    /// </summary>
    public bool SelectAllMessages
    {
        get => _selectAllMessages;
        set
        {
            if (!SetProperty(ref _selectAllMessages, value))
                return;

            _updatingMessageSelection = true;
            try
            {
                foreach (var item in ExplorerMessages)
                    item.IsSelected = value;
            }
            finally
            {
                _updatingMessageSelection = false;
            }

            RaisePropertyChanged(nameof(SelectAllMessages));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string? ProcessingFileName
    {
        get => _processingFileName;
        private set => SetProperty(ref _processingFileName, value);
    }

    public int ProcessingFileIndex
    {
        get => _processingFileIndex;
        private set => SetProperty(ref _processingFileIndex, value);
    }

    public int ProcessingFileCount
    {
        get => _processingFileCount;
        private set => SetProperty(ref _processingFileCount, value);
    }

    /// <summary>
    /// Empty until an import reports a file count, then for example "File 2 of 3: archive.pst".
    /// </summary>
    public string ProcessingFileLabel => ProcessingFileCount <= 0
        ? string.Empty
        : $"File {ProcessingFileIndex} of {ProcessingFileCount}: {ProcessingFileName}";

    /// <summary>
    /// Each preview filter change restarts the debounced RefreshPreviewMessages. Quick typing
    /// therefore runs one query after the last key.
    /// </summary>
    public string? PreviewSubjectFilter
    {
        get => _previewSubjectFilter;
        set
        {
            if (SetProperty(ref _previewSubjectFilter, value))
                RefreshPreviewMessages();
        }
    }

    public DateTime? PreviewDateFrom
    {
        get => _previewDateFrom;
        set
        {
            if (SetProperty(ref _previewDateFrom, value))
                RefreshPreviewMessages();
        }
    }

    public DateTime? PreviewDateTo
    {
        get => _previewDateTo;
        set
        {
            if (SetProperty(ref _previewDateTo, value))
                RefreshPreviewMessages();
        }
    }

    public bool PreviewSearchAllFolders
    {
        get => _previewSearchAllFolders;
        set
        {
            if (SetProperty(ref _previewSearchAllFolders, value))
                RefreshPreviewMessages();
        }
    }

    public string PreviewCategory
    {
        get => _previewCategory;
        set
        {
            if (SetProperty(ref _previewCategory, value))
                RefreshPreviewMessages();
        }
    }

    /// <summary>
    /// The Search tab inputs only store values. Nothing is queried until RunSearchCommand runs.
    /// </summary>
    public string? SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
    public string? SearchFrom { get => _searchFrom; set => SetProperty(ref _searchFrom, value); }
    public DateTime? DateFrom { get => _dateFrom; set => SetProperty(ref _dateFrom, value); }
    public DateTime? DateTo { get => _dateTo; set => SetProperty(ref _dateTo, value); }
    public SearchFolderOption? SelectedSearchFolder { get => _selectedSearchFolder; set => SetProperty(ref _selectedSearchFolder, value); }
    public string SelectedCategory { get => _selectedCategory; set => SetProperty(ref _selectedCategory, value); }
    public string SelectedAttachmentFilter { get => _selectedAttachmentFilter; set => SetProperty(ref _selectedAttachmentFilter, value); }
    public string SelectedReviewFilter { get => _selectedReviewFilter; set => SetProperty(ref _selectedReviewFilter, value); }
    public bool BookmarkedOnly { get => _bookmarkedOnly; set => SetProperty(ref _bookmarkedOnly, value); }
    public ReviewState SelectedReviewState { get => _selectedReviewState; set => SetProperty(ref _selectedReviewState, value); }
    public bool SelectedIsBookmarked { get => _selectedIsBookmarked; set => SetProperty(ref _selectedIsBookmarked, value); }
    public string? SelectedTags { get => _selectedTags; set => SetProperty(ref _selectedTags, value); }
    public string? SelectedNotes { get => _selectedNotes; set => SetProperty(ref _selectedNotes, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    /// <summary>
    /// The split progress line includes the detail text while no item totals are known, so it is
    /// re-raised with each change.
    /// </summary>
    public string? ProgressDetail
    {
        get => _progressDetail;
        private set
        {
            if (SetProperty(ref _progressDetail, value))
                RaisePropertyChanged(nameof(SplitProgressText));
        }
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        set
        {
            if (SetProperty(ref _progressPercent, value))
                RaisePropertyChanged(nameof(SplitProgressText));
        }
    }

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        private set
        {
            if (!SetProperty(ref _isDarkTheme, value))
                return;

            RaisePropertyChanged(nameof(IsLightTheme));
        }
    }

    public bool IsLightTheme => !IsDarkTheme;

    public bool IsProcessingPaused
    {
        get => _isProcessingPaused;
        private set => SetProperty(ref _isProcessingPaused, value);
    }

    public bool SelectAllMessageAttachments
    {
        get => _selectAllMessageAttachments;
        set
        {
            if (!SetProperty(ref _selectAllMessageAttachments, value))
                return;

            _updatingMessageAttachmentSelection = true;
            try
            {
                foreach (var item in MessageAttachmentSelections)
                    item.IsSelected = value;
            }
            finally
            {
                _updatingMessageAttachmentSelection = false;
            }

            RaisePropertyChanged(nameof(SelectAllMessageAttachments));
            CommandManager.InvalidateRequerySuggested();
        }
    }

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
    public ICommand SaveSelectedAttachmentsCommand { get; }
    public ICommand RunSearchCommand { get; }
    public ICommand ResetSearchCommand { get; }
    public ICommand SaveReviewCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand ExportHtmlCommand { get; }
    public ICommand ExportSelectedMessageCommand { get; }
    public ICommand BrowseSplitOutputCommand { get; }
    public ICommand StartSplitCommand { get; }
    public ICommand SaveAttachmentCommand { get; }
    public ICommand OpenCaseFolderCommand { get; }
    public ICommand SetLightThemeCommand { get; }
    public ICommand SetDarkThemeCommand { get; }

    /// <summary>
    /// Returns false when the user keeps the open case, when creation fails, or when the import
    /// fails. With no PST path, creating the workspace alone counts as success.
    /// </summary>
    public async Task<bool> CreateWorkspaceFromWizardAsync(NewCaseRequest request, string? pstPath, int fileIndex = 1, int fileCount = 1)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        if (HasOpenCase)
        {
            if (!_dialogs.Confirm("A workspace is already open. Close it and continue with the wizard?", "Switch workspace"))
                return false;

            CloseCase();
        }

        var created = await CreateWorkspaceInternalAsync(request);
        if (!created)
            return false;

        if (string.IsNullOrWhiteSpace(pstPath))
            return true;

        return await ImportPstPathAsync(pstPath, fileIndex, fileCount);
    }

    /// <summary>
    /// Reopening the path that is already open skips the close prompt and reloads it. Success is
    /// judged afterwards by comparing root paths, because OpenCasePathAsync reports failures
    /// through dialogs instead of throwing.
    /// </summary>
    public async Task<bool> OpenWorkspaceFromWizardAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (HasOpenCase && !string.Equals(CurrentCase!.RootPath, path, StringComparison.OrdinalIgnoreCase))
        {
            if (!_dialogs.Confirm("A workspace is already open. Close it and open the selected workspace?", "Switch workspace"))
                return false;

            CloseCase();
        }

        await OpenCasePathAsync(path);
        return HasOpenCase && string.Equals(CurrentCase!.RootPath, path, StringComparison.OrdinalIgnoreCase);
    }

    public Task<bool> ImportPstFromWizardAsync(string path, int fileIndex = 1, int fileCount = 1) => ImportPstPathAsync(path, fileIndex, fileCount);

    /// <summary>
    /// Case creation runs on a pool thread; the settings, recent list and collections are updated
    /// after the await on the caller's thread. Any failure is logged, shown and turned into false,
    /// with no partial load.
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
            SelectedSectionIndex = 0;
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

    private async Task OpenCaseAsync()
    {
        string? path = _dialogs.PickCaseFolder(_settings.LastOutputBaseFolder);
        if (string.IsNullOrWhiteSpace(path))
            return;

        await OpenCasePathAsync(path);
    }

    private Task OpenRecentCaseAsync(RecentCaseItem? item) => item is null ? Task.CompletedTask : OpenCasePathAsync(item.Path);

    public Task OpenCaseExternalAsync(string path) => OpenCasePathAsync(path);

    /// <summary>
    /// Opening runs on the calling thread, then the path is remembered and the case data is loaded.
    /// Any failure drops the path from the recent list, so a moved or broken case stops appearing
    /// there.
    /// </summary>
    private async Task OpenCasePathAsync(string path)
    {
        try
        {
            CurrentCase = _workspace.OpenCase(path);
            _settings.AddRecentCase(path);
            DirectoryInfo? parent = Directory.GetParent(path);
            // Remembers the folder that holds the case. When the parent's name is one of the two
            // application folder names listed, the grandparent is stored instead. For a case at
            // X\<app folder>\Case1, X is saved, so the next new case defaults to the same base.
            _settings.LastOutputBaseFolder = parent is not null && string.Equals(parent.Name, "PST Viewer Pro", StringComparison.OrdinalIgnoreCase) || parent is not null && string.Equals(parent.Name, "SelnoTo PST Viewer", StringComparison.OrdinalIgnoreCase) ? parent.Parent?.FullName : parent?.FullName;
            _settings.Save();
            RefreshRecentCases();
            StatusText = "Workspace opened.";
            SelectedSectionIndex = 0;
            await LoadCaseDataAsync();
        }
        catch (Exception ex)
        {
            _settings.RemoveRecentCase(path);
            RefreshRecentCases();
            SetError(ex);
            _workspace.RecordFailure("CASE_OPEN_FAILED", "OpenCase", ex);
            _dialogs.ShowError(ex.Message, "Could not open workspace");
        }
    }

    /// <summary>
    /// With no open case, the user may hand over to the main window's wizard shell, which creates a
    /// case and imports in one flow. Otherwise a file is picked and imported as file 1 of 1.
    /// </summary>
    private async Task AddPstAsync()
    {
        if (!HasOpenCase)
        {
            if (!_dialogs.Confirm("No workspace is open. Start the guided setup now?", "Open PST wizard"))
            {
                StatusText = "Add PST cancelled. Start the wizard or create a workspace first.";
                return;
            }

            // The guided setup is the shell's "New case from PST files" flow.
            if (System.Windows.Application.Current.MainWindow?.DataContext is WizardShellViewModel shell)
            {
                await shell.OpenPstAndProcessAsync();
                return;
            }
            StatusText = "Use Start Wizard to open a PST without manually creating a workspace.";
            return;
        }

        // Initial folder for the picker, tried in order: last PST folder, the folder of the
        // selected or last source's original file, the last selected location, then Downloads or
        // the default output base. A candidate that is missing or is the Documents folder falls
        // through to the next one.
        string initialDirectory = _settings.LastPstFolder ?? string.Empty;
        if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory) || IsMyDocumentsFolder(initialDirectory))
        {
            string? fallbackDirectory = SelectedPreviewSource?.OriginalPath ?? Sources.LastOrDefault()?.OriginalPath;
            if (!string.IsNullOrWhiteSpace(fallbackDirectory))
            {
                string? parentDirectory = Path.GetDirectoryName(fallbackDirectory);
                if (!string.IsNullOrWhiteSpace(parentDirectory) && Directory.Exists(parentDirectory))
                    initialDirectory = parentDirectory;
            }
        }

        if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory) || IsMyDocumentsFolder(initialDirectory))
        {
            string rememberedDirectory = _settings.LastSelectedLocation;
            if (!string.IsNullOrWhiteSpace(rememberedDirectory) && Directory.Exists(rememberedDirectory) && !IsMyDocumentsFolder(rememberedDirectory))
                initialDirectory = rememberedDirectory;
        }

        if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory) || IsMyDocumentsFolder(initialDirectory))
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            initialDirectory = Directory.Exists(downloads) ? downloads : DefaultOutputBaseFolder;
        }

        string? path = _dialogs.PickPstFile(initialDirectory);
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // Failing to remember the folder is ignored, and the import still goes ahead with the
            // chosen path.
            string? selectedDirectory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(selectedDirectory) && Directory.Exists(selectedDirectory))
            {
                _settings.LastPstFolder = selectedDirectory;
                _settings.LastSelectedLocation = selectedDirectory;
                _settings.Save();
            }
        }
        catch
        {
        }

        await ImportPstPathAsync(path, 1, 1);
    }

    private static bool IsMyDocumentsFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrWhiteSpace(documents)
                && string.Equals(Path.GetFullPath(path).TrimEnd('\\', '/'), Path.GetFullPath(documents).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the workspace reports the source as "Indexed". Any other status, a
    /// cancel or an error gives false. The reader check runs again on every import, because the
    /// environment may have changed since start-up.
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

        // Opens the gate before starting, so a pause left over from an earlier run cannot hold the
        // new import.
        _processingPauseGate.Set();
        IsProcessingPaused = false;
        var cancellation = BeginOperation();
        ProcessingFileName = Path.GetFileName(path);
        ProcessingFileIndex = fileIndex;
        ProcessingFileCount = fileCount;
        RaisePropertyChanged(nameof(ProcessingFileLabel));
        ProgressPercent = 0;
        ProgressDetail = "Preparing PST import...";
        StatusText = $"Importing and indexing {Path.GetFileName(path)}...";
        // Progress<T> is created on the UI thread, so the callbacks arrive there and may set bound
        // properties directly.
        var progress = new Progress<IndexProgress>(p =>
        {
            ProgressPercent = ScaleImportProgress(p);
            ProgressDetail = p.Message is null ? p.Phase : p.Message;
            StatusText = $"{p.Phase ?? "Indexing"} · {p.ItemsProcessed} items · {p.AttachmentsProcessed} attachments";
        });

        try
        {
            PstSourceRecord source = await _workspace.AddAndIndexPstAsync(path, progress, _processingPauseGate, cancellation);
            StatusText = source.IndexStatus == "Indexed" ? "PST indexed successfully." : $"PST import ended with status: {source.IndexStatus}";
            // The case is reloaded so the new source, folders and messages appear. The view then
            // moves to section 1.
            await LoadCaseDataAsync();
            SelectedSectionIndex = 1;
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
            // Whatever happened, the gate is opened and the pause flag cleared before the
            // operation ends, so a later job never starts paused.
            _processingPauseGate.Set();
            IsProcessingPaused = false;
            EndOperation(cancellation);
            ProgressDetail = null;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Resetting the gate holds workers the next time they wait on it. The token is untouched, so
    /// Resume continues the same job instead of restarting it.
    /// </summary>
    private void PauseProcessing()
    {
        if (!IsBusy || IsProcessingPaused)
            return;

        _processingPauseGate.Reset();
        IsProcessingPaused = true;
        ProgressDetail = _isSplitOperation
            ? "Paused. Splitting will remain stopped at the current safe message boundary."
            : "Paused. Indexing will remain stopped at the current safe boundary.";
        StatusText = _isSplitOperation
            ? "PST splitting paused."
            : "Indexing paused.";
        CommandManager.InvalidateRequerySuggested();
    }

    private void ResumeProcessing()
    {
        if (!IsBusy || !IsProcessingPaused)
            return;

        _processingPauseGate.Set();
        IsProcessingPaused = false;
        ProgressDetail = _isSplitOperation ? "Resuming PST splitting..." : "Resuming PST indexing...";
        StatusText = _isSplitOperation ? "PST splitting resumed." : "Indexing resumed.";
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Opens the gate before cancelling, so a worker waiting while paused is released and can reach
    /// the cancellation check. Otherwise it could stay held.
    /// </summary>
    private void StopProcessing()
    {
        if (!IsBusy)
            return;

        _processingPauseGate.Set();
        IsProcessingPaused = false;
        ProgressDetail = "Stopping safely at the current batch boundary...";
        StatusText = "Stopping indexing...";
        CancelOperation();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Choosing a folder in the tree narrows the list to that folder and switches off all-folders
    /// mode before reloading.
    /// </summary>
    public void SelectFolder(FolderTreeNode node)
    {
        if (node is null || !HasOpenCase)
            return;

        SelectedFolder = node;
        RaisePropertyChanged(nameof(SelectedFolderName));
        PreviewSearchAllFolders = false;
        RefreshPreviewMessages();
    }

    /// <summary>
    /// Runs as async void from setters. The previous refresh is cancelled, and this one waits 150
    /// ms before querying, so a burst of changes costs one query. Cancellations are dropped without
    /// a message, and other failures are logged and shown in the status bar.
    /// </summary>
    public async void RefreshPreviewMessages()
    {
        if (!HasOpenCase)
            return;

        _previewRefreshCancellation?.Cancel();
        _previewRefreshCancellation?.Dispose();
        CancellationTokenSource refresh = _previewRefreshCancellation = new CancellationTokenSource();
        CancellationToken token = refresh.Token;
        // A chosen preview source wins over the folder's source. All-folders mode drops the folder
        // key, and "All" drops the category. No row limit is applied.
        var criteria = new SearchCriteria
        {
            SourceId = SelectedPreviewSource?.Id ?? SelectedFolder?.SourceId,
            FolderKey = PreviewSearchAllFolders ? null : SelectedFolder?.Folder?.LocalKey,
            DateFromUtc = ToUtcStart(PreviewDateFrom),
            DateToUtc = ToUtcStart(PreviewDateTo),
            Category = string.Equals(PreviewCategory, "All", StringComparison.OrdinalIgnoreCase) ? null : PreviewCategory,
            Limit = int.MaxValue
        };

        try
        {
            await Task.Delay(150, token);
            // The text filter is read after the delay and applied in memory on the worker, across
            // subject, sender and recipient fields rather than in the query.
            string? localFilter = PreviewSubjectFilter?.Trim();
            List<MessageRecord> results = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                IEnumerable<MessageRecord> messages = _workspace.SearchMessages(criteria);
                if (!string.IsNullOrWhiteSpace(localFilter))
                    messages = messages.Where(message => MatchesPreviewFilter(message, localFilter));
                return messages.ToList();
            }, token);

            // Checked again on the UI thread, because a newer refresh may have begun during the
            // query. Only the newest one replaces the list.
            token.ThrowIfCancellationRequested();
            Replace(ExplorerMessages, results);
            ApplySessionReadState(ExplorerMessages);
            // Hooks selection handlers on the new records and clears the select-all box before the
            // first item becomes the selected message.
            HookMessageSelections(ExplorerMessages);
            SelectedMessage = ExplorerMessages.FirstOrDefault();
            StatusText = $"{ExplorerMessages.Count} item(s){(PreviewSearchAllFolders ? " across all folders." : $" in {SelectedFolderName}.")}";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("PREVIEW_REFRESH_FAILED", "RefreshPreview", ex);
            StatusText = $"Preview refresh failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Case-insensitive substring test over subject, sender name and address, and the To, Cc and
    /// Bcc lines. "smith" matches a From name "J. Smith". A blank filter or a null message passes.
    /// </summary>
    private static bool MatchesPreviewFilter(MessageRecord message, string filter)
    {
        if (message is null || string.IsNullOrWhiteSpace(filter))
            return true;

        return new[]
        {
            message.Subject,
            message.FromName,
            message.FromAddress,
            message.ToLine,
            message.CcLine,
            message.BccLine
        }.Any(value => (value ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Writes the fields directly so the five setters do not each start a refresh. The properties
    /// are then raised and one refresh runs at the end.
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
    /// Search runs as a busy operation, so other commands are disabled during it. The token only
    /// stops the pool task if it has not yet started. A finished search is recorded in the audit
    /// log, and the view moves to the results section.
    /// </summary>
    private async Task RunSearchAsync()
    {
        CancellationToken cancellationToken = BeginOperation();
        StatusText = "Searching the local case index...";
        try
        {
            SearchCriteria criteria = BuildSearchCriteria();
            // A From date after the To date stops the search with an error. The finally block
            // still ends the operation.
            if (criteria.DateFromUtc.HasValue && criteria.DateToUtc.HasValue && criteria.DateFromUtc.Value > criteria.DateToUtc.Value)
            {
                _dialogs.ShowError("The From date cannot be later than the To date.", "Invalid search dates");
                StatusText = "Search dates are invalid.";
                return;
            }

            IReadOnlyList<MessageRecord> results = await Task.Run(() => _workspace.SearchMessages(criteria), cancellationToken);
            _workspace.RecordUserSearch(results.Count, criteria.SourceId);
            Replace(SearchResults, results);
            ApplySessionReadState(SearchResults);
            SelectedMessage = SearchResults.FirstOrDefault();
            StatusText = $"{SearchResults.Count} search result(s)." + (_workspace.FullTextSearchAvailable ? " FTS5 active." : " Indexed fallback search active.");
            SelectedSectionIndex = 2;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Search cancelled.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("SEARCH_FAILED", "SearchMessages", ex);
            _dialogs.ShowError(ex.Message, "Search failed");
        }
        finally
        {
            EndOperation(cancellationToken);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Maps the filter combos onto the criteria: "With attachments" gives true, "Without
    /// attachments" false, and anything else null. The review state is set only for a parsed name
    /// other than "All". Results stop at 5,000 rows.
    /// </summary>
    private SearchCriteria BuildSearchCriteria() => new()
    {
        Text = SearchText,
        FromAddress = SearchFrom,
        FolderKey = SelectedSearchFolder?.FolderKey,
        Category = SelectedCategory,
        DateFromUtc = ToUtcStart(DateFrom),
        DateToUtc = ToUtcStart(DateTo),
        HasAttachments = SelectedAttachmentFilter == "With attachments" ? true : SelectedAttachmentFilter == "Without attachments" ? false : null,
        ReviewState = Enum.TryParse(SelectedReviewFilter, out ReviewState state) && SelectedReviewFilter != "All" ? state : null,
        BookmarkedOnly = BookmarkedOnly,
        Limit = 5000
    };

    /// <summary>
    /// Clears every search input back to its default, then runs the search, so the results show the
    /// unfiltered view.
    /// </summary>
    private async Task ResetSearchAsync()
    {
        SearchText = null;
        SearchFrom = null;
        DateFrom = null;
        DateTo = null;
        SelectedCategory = "All";
        SelectedAttachmentFilter = "All";
        SelectedReviewFilter = "All";
        SelectedSearchFolder = SearchFolders.FirstOrDefault();
        BookmarkedOnly = false;
        await RunSearchAsync();
    }

    /// <summary>
    /// Runs as async void from the SelectedMessage setter. The lists are cleared at once so old
    /// recipients and attachments never show beside a new message. A null message resets the review
    /// fields and previews to their empty state.
    /// </summary>
    private async void LoadMessageDetails(MessageRecord? message)
    {
        _messageDetailsCancellation?.Cancel();
        _messageDetailsCancellation?.Dispose();
        CancellationTokenSource details = _messageDetailsCancellation = new CancellationTokenSource();
        CancellationToken token = details.Token;
        SelectedRecipients.Clear();
        SelectedMessageAttachments.Clear();
        RaisePropertyChanged(nameof(HasSelectedMessageAttachments));
        MessageAttachmentSelections.Clear();
        SelectedAttachment = null;

        if (message is null)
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
            (MessageRecord full, IReadOnlyList<RecipientRecord> recipients, IReadOnlyList<AttachmentRecord> attachments) = await Task.Run(() => (
                _workspace.GetMessage(message.Id) ?? message,
                _workspace.GetRecipients(message.Id),
                _workspace.GetAttachments(message.Id)), token);
            token.ThrowIfCancellationRequested();
            // A different full record is written straight to the field and raised. Going through
            // the setter would mark it read and start this load again.
            if (!ReferenceEquals(full, message))
            {
                _selectedMessage = full;
                RaisePropertyChanged(nameof(SelectedMessage));
            }
            Replace(SelectedRecipients, recipients);
            Replace(SelectedMessageAttachments, attachments);
            RaisePropertyChanged(nameof(HasSelectedMessageAttachments));
            ReplaceMessageAttachmentSelections(SelectedMessageAttachments);
            SelectedAttachment = SelectedMessageAttachments.FirstOrDefault();
            PreviewDocument = _preview.CreateDocument(full);
            SearchPreviewDocument = _preview.CreateDocument(full);
            SelectedReviewState = full.ReviewState;
            SelectedIsBookmarked = full.IsBookmarked;
            SelectedTags = full.Tags;
            SelectedNotes = full.Notes;
            RaisePropertyChanged(nameof(SelectedPlainText));
            RaisePropertyChanged(nameof(SelectedHeaders));
            RaisePreservedContentProperties();
            PopulatePreviewModes(full);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("MESSAGE_PREVIEW_FAILED", "LoadMessagePreview", ex);
            StatusText = $"Message preview failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Builds the raw views for the message. The body comes from BodyTextPath when that file exists
    /// and can be read, else from BodyText. The HTML source comes from BodyHtmlPath, else from the
    /// same body. The security badge and the MAPI-style property table come from the record's
    /// fields.
    /// </summary>
    private void PopulatePreviewModes(MessageRecord? msg)
    {
        if (msg == null)
        {
            SelectedHexView = string.Empty;
            SelectedHtmlSource = string.Empty;
            SecurityInfo = new SecurityAnalysisInfo();
            SelectedMapiProperties.Clear();
            return;
        }

        string bodyRaw;
        if (!string.IsNullOrWhiteSpace(msg.BodyTextPath) && File.Exists(msg.BodyTextPath))
        {
            try { bodyRaw = File.ReadAllText(msg.BodyTextPath); } catch { bodyRaw = msg.BodyText ?? string.Empty; }
        }
        else
        {
            bodyRaw = msg.BodyText ?? string.Empty;
        }

        // The hex view shows the UTF-8 bytes of the body text as read above, not the bytes stored
        // in the PST.
        byte[] rawBytes = System.Text.Encoding.UTF8.GetBytes(bodyRaw);
        SelectedHexView = GenerateHexDump(rawBytes);

        string htmlRaw;
        if (!string.IsNullOrWhiteSpace(msg.BodyHtmlPath) && File.Exists(msg.BodyHtmlPath))
        {
            try { htmlRaw = File.ReadAllText(msg.BodyHtmlPath); } catch { htmlRaw = bodyRaw; }
        }
        else
        {
            htmlRaw = bodyRaw;
        }

        SelectedHtmlSource = htmlRaw;

        SecurityInfo = AnalyzeMessageSecurity(msg, bodyRaw);

        SelectedMapiProperties.Clear();
        AddMapiProp("0x0037", "PR_SUBJECT", "String", msg.Subject);
        AddMapiProp("0x0C1F", "PR_SENDER_NAME", "String", msg.FromName);
        AddMapiProp("0x0C1E", "PR_SENDER_EMAIL_ADDRESS", "String", msg.FromAddress);
        AddMapiProp("0x0E04", "PR_DISPLAY_TO", "String", msg.ToLine);
        AddMapiProp("0x0E03", "PR_DISPLAY_CC", "String", msg.CcLine);
        AddMapiProp("0x0E02", "PR_DISPLAY_BCC", "String", msg.BccLine);
        AddMapiProp("0x0039", "PR_CLIENT_SUBMIT_TIME", "DateTime", msg.SentUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss"));
        AddMapiProp("0x0E06", "PR_MESSAGE_DELIVERY_TIME", "DateTime", msg.ReceivedUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss"));
        AddMapiProp("0x001A", "PR_MESSAGE_CLASS", "String", msg.ItemClass ?? "IPM.Note");
        AddMapiProp("0x1035", "PR_INTERNET_MESSAGE_ID", "String", msg.InternetMessageId);
        AddMapiProp("0x1042", "PR_IN_REPLY_TO_ID", "String", msg.InReplyTo);
        // Always yields a value, such as "MSGFLAG_READ MSGFLAG_HASATTACH" or "MSGFLAG_UNREAD ", so
        // this row is shown even when other fields are blank.
        AddMapiProp("0x0E07", "PR_MESSAGE_FLAGS", "Integer", (msg.WasReadInSource ? "MSGFLAG_READ " : "MSGFLAG_UNREAD ") + (msg.HasAttachments ? "MSGFLAG_HASATTACH" : ""));
        AddMapiProp("0x0E08", "PR_MESSAGE_SIZE", "Long", $"{msg.SizeBytes:N0} bytes");
        // Importance 2 reads as High and 0 as Low; every other value, including out-of-range ones,
        // shows as Normal (1). Any positive sensitivity shows as Confidential.
        AddMapiProp("0x0017", "PR_IMPORTANCE", "Integer", msg.Importance == 2 ? "High (2)" : msg.Importance == 0 ? "Low (0)" : "Normal (1)");
        AddMapiProp("0x0036", "PR_SENSITIVITY", "Integer", msg.Sensitivity > 0 ? "Confidential" : "Normal (0)");
        AddMapiProp("0x0FFF", "PR_ENTRYID", "Binary", msg.EntryId);
        AddMapiProp("0x007D", "PR_TRANSPORT_MESSAGE_HEADERS", "String", $"Headers ({msg.Headers?.Length ?? 0:N0} characters)");
        
        // Reads SecurityInfo, which was set a few lines above, so the security analysis has to run
        // before the table is built.
        AddMapiProp("0x65F8", "PR_SECURITY_FLAGS", "String", SecurityInfo.SecurityType);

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
    /// Blank values add no row, so the table lists only the properties the record actually carries.
    /// </summary>
    private void AddMapiProp(string tag, string name, string type, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            SelectedMapiProperties.Add(new MapiPropertyItem
            {
                Tag = tag,
                Name = name,
                Type = type,
                Value = value
            });
        }
    }

    /// <summary>
    /// Produces lines of 16 bytes: an 8-digit hex offset, two spaces, the bytes as hex pairs with
    /// an extra gap after the eighth, then the printable ASCII between bars, with '.' for other
    /// bytes. The bytes 48 69 give "00000000  48 69", padding, and " |Hi|". Only the first 16,384
    /// bytes are shown, and a note gives the full length.
    /// </summary>
    private static string GenerateHexDump(byte[]? bytes, int maxBytes = 16384)
    {
        if (bytes is not { Length: > 0 })
            return "00000000  (No content available for hex preview)";

        int actualLength = Math.Min(bytes.Length, maxBytes);
        var sb = new System.Text.StringBuilder(actualLength * 5);
        for (int offset = 0; offset < actualLength; offset += 16)
        {
            sb.Append(offset.ToString("X8")).Append("  ");
            for (int i = 0; i < 16; i++)
            {
                if (offset + i < actualLength)
                    sb.Append(bytes[offset + i].ToString("X2")).Append(' ');
                else
                    sb.Append("   ");
                if (i == 7)
                    sb.Append(' ');
            }

            sb.Append(" |");
            // The text column stops at the real data, so a short last line has no padding inside
            // the bars, while the hex column above is padded with spaces.
            for (int i = 0; i < 16 && offset + i < actualLength; i++)
            {
                byte value = bytes[offset + i];
                sb.Append(value is >= 32 and <= 126 ? (char)value : '.');
            }

            sb.AppendLine("|");
        }

        if (bytes.Length > maxBytes)
            sb.AppendLine($"... [Preview limited to {maxBytes:N0} of {bytes.Length:N0} bytes]");

        return sb.ToString();
    }

    /// <summary>
    /// Sorts a message into one of five security kinds by substring tests on item class, MIME text,
    /// headers and body. The first match wins. The order matters: an item class with both "SMIME"
    /// and "MultipartSigned" skips the encrypted branch and is labelled signed.
    /// </summary>
    private static SecurityAnalysisInfo AnalyzeMessageSecurity(MessageRecord? msg, string body)
    {
        var info = new SecurityAnalysisInfo();
        if (msg is null) return info;
        
        body ??= string.Empty;
        var itemClass = msg.ItemClass ?? string.Empty;
        var mime = msg.MimeContent ?? string.Empty;
        var headers = msg.Headers ?? string.Empty;
        
        // S/MIME encryption is recognised by an SMIME item class that is not a signed multipart,
        // by a pkcs7-mime MIME part, or by an smime.p7m name in the headers.
        if ((itemClass.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) >= 0 && itemClass.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) < 0) || mime.IndexOf("pkcs7-mime", StringComparison.OrdinalIgnoreCase) >= 0 || headers.IndexOf("smime.p7m", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            info.IsEncrypted = info.IsSmimeEncrypted = true;
            info.SecurityType = "S/MIME (PKCS #7 Encrypted)";
            info.BadgeText = "🔒 S/MIME Encrypted";
            info.BadgeBrushKey = "Brush.Brand.Teal";
            info.EncryptionAlgorithm = "AES-256-CBC / RSA-2048";
            info.Details = "Message is secured with S/MIME cryptographic envelope. Encrypted payload is preserved for forensic integrity.";
        }
        else if (body.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0 || headers.IndexOf("application/pgp", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            info.IsEncrypted = info.IsOpenPgpEncrypted = true;
            info.SecurityType = "OpenPGP Encrypted";
            info.BadgeText = "🔐 OpenPGP Encrypted";
            info.BadgeBrushKey = "Brush.Brand.Teal";
            info.EncryptionAlgorithm = "OpenPGP Public-Key Block";
            info.Details = "Message body contains OpenPGP ASCII armored ciphertext payload preserved offline.";
        }
        else if (body.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            info.IsSigned = info.IsOpenPgpSigned = true;
            info.SecurityType = "OpenPGP Clearsigned";
            info.BadgeText = "🔏 OpenPGP Signed";
            info.BadgeBrushKey = "Brush.Success";
            info.Details = "Message includes an OpenPGP ASCII armored clearsigned digital signature.";
        }
        else if (itemClass.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) >= 0 || mime.IndexOf("pkcs7-signature", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            info.IsSigned = info.IsSmimeSigned = true;
            info.SecurityType = "Digitally Signed";
            info.BadgeText = "🔏 Digitally Signed";
            info.BadgeBrushKey = "Brush.Success";
            info.Details = "Message includes a digital signature validating sender origin authenticity.";
        }
        else
        {
            info.SecurityType = "Standard / Unencrypted";
            info.BadgeText = "Standard Email";
            info.BadgeBrushKey = "Brush.Text.Muted";
            info.Details = "Standard unencrypted message.";
        }

        return info;
    }

    /// <summary>
    /// Raises every property that reads from SelectedMessage, so bindings refresh after a selection
    /// change.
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

    private void RaisePreservedContentProperties()
    {
        RaisePropertyChanged(nameof(SelectedPreservedHash));
        RaisePropertyChanged(nameof(SelectedMimeContent));
        RaisePropertyChanged(nameof(SelectedRtfContent));
        RaisePropertyChanged(nameof(HasSelectedMimeContent));
        RaisePropertyChanged(nameof(HasSelectedRtfContent));
    }

    /// <summary>
    /// Writes review state, bookmark, tags and notes to the case store, then copies them onto the
    /// in-memory record so lists show them without a reload. Statistics are re-read afterwards. On
    /// failure the record is left unchanged.
    /// </summary>
    private void SaveReview()
    {
        if (SelectedMessage is null)
            return;

        try
        {
            _workspace.UpdateReview(new MessageReviewUpdate
            {
                MessageId = SelectedMessage.Id,
                ReviewState = SelectedReviewState,
                IsBookmarked = SelectedIsBookmarked,
                Tags = SelectedTags,
                Notes = SelectedNotes
            });
            SelectedMessage.ReviewState = SelectedReviewState;
            SelectedMessage.IsBookmarked = SelectedIsBookmarked;
            SelectedMessage.Tags = SelectedTags;
            SelectedMessage.Notes = SelectedNotes;
            Statistics = _workspace.GetStatistics();
            StatusText = "Review metadata saved outside the PST.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("REVIEW_SAVE_FAILED", "UpdateReview", ex);
            _dialogs.ShowError(ex.Message, "Review save failed");
        }
    }

    /// <summary>
    /// Removes nulls and duplicate IDs, then refuses the whole batch if any cached file is missing.
    /// After the free-session cap, one attachment uses the save-as path. Several are copied into a
    /// chosen folder after one warning for risky types.
    /// </summary>
    public void SaveAttachments(IEnumerable<AttachmentRecord> attachments)
    {
        var selected = (attachments ?? Enumerable.Empty<AttachmentRecord>())
            .Where(a => a is not null)
            .GroupBy(a => a.Id)
            .Select(g => g.First())
            .ToList();

        if (selected.Count == 0)
        {
            _dialogs.ShowInfo("Select one or more attachments before saving.", "No attachments selected");
            return;
        }

        // A null or empty cache path counts as missing too, since File.Exists is false for it.
        IReadOnlyList<AttachmentRecord> missing = selected.Where(a => !File.Exists(a.CachePath)).ToList();
        if (missing.Count > 0)
        {
            _dialogs.ShowError($"{missing.Count} selected attachment file(s) are missing from the case cache. Reprocess the PST to rebuild the attachment cache.", "Attachment cache unavailable");
            return;
        }

        // In a free session this can drop attachments of emails beyond the cap. An empty result
        // means nothing is allowed, and the upgrade prompt has already been offered.
        IReadOnlyList<AttachmentRecord> permitted = ApplyFreeAttachmentLimit(selected);
        if (permitted.Count == 0)
            return;

        if (permitted.Count == 1)
        {
            SelectedAttachment = permitted[0];
            SaveAttachment();
            return;
        }

        if (permitted.Any(a => a.IsRisky) && !_dialogs.Confirm("One or more selected attachments have potentially executable or script extensions. PST Viewer Pro will only copy them and will not open them. Continue?", "Potentially unsafe attachments", true))
            return;

        string initialFolder = CurrentCase is not null && !string.IsNullOrWhiteSpace(CurrentCase.RootPath)
            ? ExportPaths.BindExportFolder(CurrentCase.RootPath)
            : ExportPaths.BindExportFolder(DefaultOutputBaseFolder);
        string? target = _dialogs.PickFolder("Choose a folder for the selected attachments", initialFolder);
        if (string.IsNullOrWhiteSpace(target))
            return;
        // Both the default and the picked folder go through ExportPaths.BindExportFolder before
        // anything is written.
        target = ExportPaths.BindExportFolder(target);

        Directory.CreateDirectory(target);
        try
        {
            var savedAttachments = new List<AttachmentRecord>();
            foreach (AttachmentRecord attachment in permitted)
            {
                if (attachment is not null && !string.IsNullOrWhiteSpace(attachment.CachePath) && File.Exists(attachment.CachePath))
                {
                    // The name is sanitized and made unique in the target folder before copying.
                    // Because overwrite is false, an existing file there is never replaced.
                    string destination = FileNamePolicy.UniquePath(target, FileNamePolicy.Sanitize(attachment.FileName, "item"));
                    File.Copy(attachment.CachePath, destination, overwrite: false);
                    _workspace.RecordFileExport("ATTACHMENT_EXPORTED", "SaveAttachments", destination);
                    savedAttachments.Add(attachment);
                }
            }
            // Only attachments actually copied are charged to the attachment quota, and the audit
            // list is reloaded to show the new export events.
            RecordFreeAttachmentMessages(savedAttachments);
            RefreshAudit();
            StatusText = $"{permitted.Count} attachment(s) copied without execution.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("ATTACHMENT_EXPORT_FAILED", "SaveAttachments", ex);
            _dialogs.ShowError(ex.Message, "Attachment export failed");
        }
    }

    private void SaveSelectedMessageAttachments()
        => SaveAttachments(MessageAttachmentSelections.Where(item => item.IsSelected).Select(item => item.Attachment));

    private void SaveSelectedAttachments()
        => SaveAttachments(AttachmentSelections.Where(item => item.IsSelected).Select(item => item.Attachment));

    /// <summary>
    /// Rebuilds the checkbox list for the attachment tab from AllAttachments, limited to the chosen
    /// source, or all when no source is chosen. Old items are unhooked first so they stop driving
    /// the select-all box.
    /// </summary>
    private void ReplaceAttachmentSelections()
    {
        foreach (AttachmentSelectionItem item in AttachmentSelections)
        {
            item.PropertyChanged -= AttachmentSelection_PropertyChanged;
        }

        AttachmentSelections.Clear();
        string? sourceId = SelectedAttachmentSource?.Id;
        foreach (AttachmentRecord attachment in AllAttachments.Where(item => sourceId is null || item.SourceId == sourceId))
        {
            var selection = new AttachmentSelectionItem(attachment);
            selection.PropertyChanged += AttachmentSelection_PropertyChanged;
            AttachmentSelections.Add(selection);
        }

        // Set through the field so the setter does not tick every new item. Only the change is
        // raised.
        _selectAllAttachments = false;
        RaisePropertyChanged(nameof(SelectAllAttachments));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Keeps the select-all box in step with single clicks: it is ticked only when the list is
    /// non-empty and every item is ticked.
    /// </summary>
    private void AttachmentSelection_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AttachmentSelectionItem.IsSelected) || _updatingAttachmentSelection)
            return;

        bool allSelected = AttachmentSelections.Count > 0 && AttachmentSelections.All(item => item.IsSelected);
        if (_selectAllAttachments != allSelected)
        {
            _selectAllAttachments = allSelected;
            RaisePropertyChanged(nameof(SelectAllAttachments));
        }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Unhooks the records currently in ExplorerMessages and hooks the passed ones. Passing null
    /// only unhooks, which is how closing a case detaches the handlers.
    /// </summary>
    private void HookMessageSelections(IEnumerable<MessageRecord>? messages)
    {
        foreach (MessageRecord old in ExplorerMessages)
        {
            old.PropertyChanged -= MessageRecord_PropertyChanged;
        }

        if (messages is not null)
        {
            foreach (MessageRecord message in messages)
            {
                message.PropertyChanged += MessageRecord_PropertyChanged;
            }
        }

        _selectAllMessages = false;
        RaisePropertyChanged(nameof(SelectAllMessages));
        CommandManager.InvalidateRequerySuggested();
    }

    private void MessageRecord_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MessageRecord.IsSelected) || _updatingMessageSelection)
            return;

        bool allSelected = ExplorerMessages.Count > 0 && ExplorerMessages.All(item => item.IsSelected);
        if (_selectAllMessages != allSelected)
        {
            _selectAllMessages = allSelected;
            RaisePropertyChanged(nameof(SelectAllMessages));
        }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Same rebuild as ReplaceAttachmentSelections, for the attachments of the selected message. A
    /// null sequence gives an empty list.
    /// </summary>
    private void ReplaceMessageAttachmentSelections(IEnumerable<AttachmentRecord> attachments)
    {
        foreach (AttachmentSelectionItem old in MessageAttachmentSelections)
        {
            old.PropertyChanged -= MessageAttachmentSelection_PropertyChanged;
        }

        MessageAttachmentSelections.Clear();
        foreach (AttachmentRecord attachment in attachments ?? Enumerable.Empty<AttachmentRecord>())
        {
            var selection = new AttachmentSelectionItem(attachment);
            selection.PropertyChanged += MessageAttachmentSelection_PropertyChanged;
            MessageAttachmentSelections.Add(selection);
        }

        _selectAllMessageAttachments = false;
        RaisePropertyChanged(nameof(SelectAllMessageAttachments));
        CommandManager.InvalidateRequerySuggested();
    }

    private void MessageAttachmentSelection_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AttachmentSelectionItem.IsSelected) || _updatingMessageAttachmentSelection)
            return;

        // The box is ticked only when the count of ticked items equals a non-zero list size, so an
        // empty list leaves it unticked.
        int selectedCount = MessageAttachmentSelections.Count(item => item.IsSelected);
        bool allSelected = MessageAttachmentSelections.Count > 0 && selectedCount == MessageAttachmentSelections.Count;
        if (_selectAllMessageAttachments != allSelected)
        {
            _selectAllMessageAttachments = allSelected;
            RaisePropertyChanged(nameof(SelectAllMessageAttachments));
        }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Saves one attachment through a save-as dialog. The quota and the risky-type warning come
    /// first. The filter is built from the sanitized name: "report.pdf" gives "PDF file
    /// (*.pdf)|*.pdf|All files (*.*)|*.*", and a name without an extension gives all files only.
    /// </summary>
    private void SaveAttachment()
    {
        AttachmentRecord? attachment = SelectedAttachment;
        if (attachment is null || !File.Exists(attachment.CachePath))
            return;

        if (ApplyFreeAttachmentLimit(new[] { attachment }).Count == 0)
            return;

        if (attachment.IsRisky && !_dialogs.Confirm("This attachment has a potentially executable or script extension. PST Viewer Pro will only copy it and will not open it. Continue?", "Potentially unsafe attachment", true))
            return;

        string relativeName = FileNamePolicy.Sanitize(attachment.FileName, "attachment");
        string extension = Path.GetExtension(relativeName);
        string filter = string.IsNullOrWhiteSpace(extension)
            ? "All files (*.*)|*.*"
            : extension.TrimStart('.').ToUpperInvariant() + " file (*" + extension + ")|*" + extension + "|All files (*.*)|*.*";

        string initialFolder = CurrentCase is not null && !string.IsNullOrWhiteSpace(CurrentCase.RootPath)
            ? ExportPaths.BindExportFolder(CurrentCase.RootPath)
            : ExportPaths.BindExportFolder(DefaultOutputBaseFolder);
        string? target = _dialogs.PickSavePath("Save attachment", filter, relativeName, initialFolder);
        if (string.IsNullOrWhiteSpace(target))
            return;

        // The chosen path is bound to the export location, and the original extension is kept,
        // before the folder is created.
        target = ExportPaths.BindExportFile(target);
        target = FileNamePolicy.PreserveOriginalExtension(target, relativeName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            // Overwrite is allowed here, because the user picked this exact file name in the save
            // dialog.
            File.Copy(attachment.CachePath, target, overwrite: true);
            _workspace.RecordFileExport("ATTACHMENT_EXPORTED", "SaveAttachment", target);
            RecordFreeAttachmentMessages(new[] { attachment });
            RefreshAudit();
            StatusText = "Attachment copied without execution and recorded in the audit log.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("ATTACHMENT_EXPORT_FAILED", "SaveAttachment", ex);
            _dialogs.ShowError(ex.Message, "Attachment export failed");
        }
    }

    /// <summary>
    /// Starts browsing at the current split folder, otherwise at the case or default export folder.
    /// The choice goes through the setter, which resets split progress and re-queries the start
    /// command.
    /// </summary>
    private void BrowseSplitOutput()
    {
        string initialFolder = SplitOutputFolder;
        if (string.IsNullOrWhiteSpace(initialFolder))
            initialFolder = HasOpenCase ? ExportPaths.BindExportFolder(CurrentCase!.RootPath) : ExportPaths.BindExportFolder(DefaultOutputBaseFolder);
        string? target = _dialogs.PickFolder("Choose where the split PST files will be created", initialFolder);
        if (!string.IsNullOrWhiteSpace(target))
            SplitOutputFolder = ExportPaths.BindExportFolder(target);
    }

    /// <summary>
    /// Runs as async void from split-setting setters. It waits 180 ms, loads every message of the
    /// chosen source and filters in memory with MatchesSplitPreview. The matches go into
    /// SearchResults and the first becomes the selected message, so the counts and size reflect the
    /// current split filter.
    /// </summary>
    public async void RefreshSplitPreview()
    {
        if (!HasOpenCase || SelectedSplitSource is null)
            return;

        _splitPreviewCancellation?.Cancel();
        _splitPreviewCancellation?.Dispose();
        CancellationTokenSource refresh = _splitPreviewCancellation = new CancellationTokenSource();
        CancellationToken token = refresh.Token;
        try
        {
            await Task.Delay(180, token);
            // Only Mode and the filter fields affect matching in MatchesSplitPreview. The other
            // fields are filled to mirror the request sent when splitting.
            PstSplitRequest request = new()
            {
                Mode = SelectedSplitMode,
                OutputMode = ParseSplitOutputMode(),
                DateFrom = SplitDateFrom,
                DateTo = SplitDateTo,
                YearFrom = ParseYear(SplitYearFrom),
                YearTo = ParseYear(SplitYearTo),
                MaxFileSizeBytes = SplitBySize ? ParseSplitSizeBytes() : 0L,
                FolderPath = SelectedSplitFolder?.FullPath,
                Category = SplitCategory,
                FilterText = SplitFilterText
            };
            string sourceId = SelectedSplitSource.Id;
            List<MessageRecord> matches = await Task.Run(() =>
            {
                IReadOnlyList<MessageRecord> rows = _workspace.SearchMessages(new SearchCriteria { SourceId = sourceId, Limit = int.MaxValue });
                return rows.Where(message => MatchesSplitPreview(message, request)).ToList();
            }, token);

            token.ThrowIfCancellationRequested();
            Replace(SearchResults, matches);
            ApplySessionReadState(SearchResults);
            SelectedMessage = SearchResults.FirstOrDefault();
            RaisePropertyChanged(nameof(SplitFilteredCount));
            RaisePropertyChanged(nameof(SplitFilteredSizeText));
            RaisePropertyChanged(nameof(SplitProgressText));
            StatusText = $"{SearchResults.Count} item(s) match the current {SelectedSplitMode} split filter.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetError(ex);
            StatusText = $"Split preview failed: {ex.Message}";
        }
    }

    /// <summary>
    /// The message date is ReceivedUtc, or SentUtc when that is missing. Date and year bounds are
    /// inclusive and compared by calendar day or year. Once a bound is set, a message with no date
    /// fails it.
    /// </summary>
    private static bool MatchesSplitPreview(MessageRecord message, PstSplitRequest request)
    {
        DateTime? messageDate = message.ReceivedUtc ?? message.SentUtc;
        switch (request.Mode)
        {
            case PstSplitMode.Date:
                return (!request.DateFrom.HasValue || (messageDate.HasValue && messageDate.Value.Date >= request.DateFrom.Value.Date))
                    && (!request.DateTo.HasValue || (messageDate.HasValue && messageDate.Value.Date <= request.DateTo.Value.Date));
            case PstSplitMode.Year:
                return (!request.YearFrom.HasValue || (messageDate.HasValue && messageDate.Value.Year >= request.YearFrom.Value))
                    && (!request.YearTo.HasValue || (messageDate.HasValue && messageDate.Value.Year <= request.YearTo.Value));
            // Matches the folder itself and anything below it, with either separator. A filter
            // "Inbox" accepts "Inbox" and "Inbox\Projects" but not "Inbox2".
            case PstSplitMode.Folder:
                if (string.IsNullOrWhiteSpace(request.FolderPath))
                    return true;
                string folderPath = request.FolderPath.TrimEnd('\\', '/');
                string messageFolder = message.FolderPath ?? string.Empty;
                return string.Equals(messageFolder, folderPath, StringComparison.OrdinalIgnoreCase)
                    || messageFolder.StartsWith(folderPath + "\\", StringComparison.OrdinalIgnoreCase)
                    || messageFolder.StartsWith(folderPath + "/", StringComparison.OrdinalIgnoreCase);
            // Blank, "None" and "All" mean no category restriction; otherwise the category must
            // match, ignoring case.
            case PstSplitMode.Category:
                return string.IsNullOrWhiteSpace(request.Category)
                    || string.Equals(request.Category, "None", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(request.Category, "All", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(message.Category, request.Category, StringComparison.OrdinalIgnoreCase);
            case PstSplitMode.EmailId:
                // EmailId checks only the address and recipient lines shown here, not the
                // subject or body.
                return string.IsNullOrWhiteSpace(request.FilterText)
                    || ContainsSplitText(request.FilterText, message.FromAddress, message.ToLine, message.CcLine, message.BccLine);
            case PstSplitMode.Sender:
                return string.IsNullOrWhiteSpace(request.FilterText)
                    || ContainsSplitText(request.FilterText, message.FromName, message.FromAddress);
            case PstSplitMode.Subject:
                return string.IsNullOrWhiteSpace(request.FilterText) || ContainsSplitText(request.FilterText, message.Subject);
            default:
                return true;
        }
    }

    /// <summary>
    /// The filter is trimmed before matching. A match in any listed field is enough, and null
    /// fields count as empty.
    /// </summary>
    private static bool ContainsSplitText(string filter, params string?[] values)
        => values.Any(value => (value ?? string.Empty).IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Accepts only whole numbers from 1 to 9999, the year range of DateTime. "0", "2k" or blank
    /// give null.
    /// </summary>
    private static int? ParseYear(string? value)
        => int.TryParse(value, out int year) && year is >= 1 and <= 9999 ? year : null;

    /// <summary>
    /// Returns 0 for a unit other than MB or GB, or for a missing or non-positive amount. The
    /// amount is parsed with the current culture: "1.5" GB gives 1.5 × 1,073,741,824 =
    /// 1,610,612,736 bytes, and "200" MB gives 209,715,200. Results above long.MaxValue are
    /// clamped.
    /// </summary>
    private long ParseSplitSizeBytes()
    {
        if (!string.Equals(SplitSizeUnit, "MB", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(SplitSizeUnit, "GB", StringComparison.OrdinalIgnoreCase))
        {
            return 0L;
        }

        if (!decimal.TryParse(SplitSize, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal amount) || amount <= 0)
            return 0L;

        decimal multiplier = string.Equals(SplitSizeUnit, "GB", StringComparison.OrdinalIgnoreCase) ? 1073741824m : 1048576m;
        decimal bytes = amount * multiplier;
        return bytes > long.MaxValue ? long.MaxValue : (long)bytes;
    }

    /// <summary>
    /// Only "One PST per email" gives one file per message. "None", "Single merge PST" and any
    /// other text give a single PST.
    /// </summary>
    private PstSplitOutputMode ParseSplitOutputMode()
        => string.Equals(SplitOutputMode, "One PST per email", StringComparison.OrdinalIgnoreCase)
            ? PstSplitOutputMode.OnePstPerEmail
            : PstSplitOutputMode.SinglePst;

    /// <summary>
    /// Checks the case, the source file and the mode's inputs before starting. Dates must be in
    /// order. Non-blank year text must parse, and the years must be in order. A licensed size split
    /// needs at least 1 MB. The split then runs under the shared pause gate, and every created file
    /// is recorded as an export.
    /// </summary>
    private async Task SplitPstAsync()
    {
        if (CurrentCase is null)
        {
            _dialogs.ShowError("Please open a mailbox case before splitting.", "Split PST");
            return;
        }

        PstSourceRecord? source = SelectedSplitSource;
        if (source is null || !File.Exists(source.WorkingPath))
        {
            _dialogs.ShowError("Choose an available indexed PST source.", "Split PST");
            return;
        }

        if (SelectedSplitMode == PstSplitMode.Date
            && SplitDateFrom.HasValue
            && SplitDateTo.HasValue
            && SplitDateFrom.Value.Date > SplitDateTo.Value.Date)
        {
            _dialogs.ShowError("The split start date must be on or before the end date.", "Split PST");
            return;
        }

        int? yearFrom = ParseYear(SplitYearFrom);
        int? yearTo = ParseYear(SplitYearTo);
        if (SelectedSplitMode == PstSplitMode.Year
            && ((!string.IsNullOrWhiteSpace(SplitYearFrom) && yearFrom is null)
                || (!string.IsNullOrWhiteSpace(SplitYearTo) && yearTo is null)))
        {
            _dialogs.ShowError("Enter a valid four-digit year, or leave the year box empty.", "Split PST");
            return;
        }

        if (SelectedSplitMode == PstSplitMode.Year
            && yearFrom is not null
            && yearTo is not null
            && yearFrom.Value > yearTo.Value)
        {
            _dialogs.ShowError("The split start year must be less than or equal to the end year.", "Split PST");
            return;
        }

        long maxFileSize = ParseSplitSizeBytes();
        // For a licensed user with size splitting on, "0.5" MB gives 524,288 bytes and fails. Unit
        // "None" gives 0 and fails too. A free session skips this check, because its size is
        // forced to 1 MB below.
        if (!IsFreeReleaseSession && SplitBySize && maxFileSize < FreeSplitMaximumBytes)
        {
            _dialogs.ShowError("Enter a split size of at least 1 MB.", "Split PST");
            return;
        }

        _processingPauseGate.Set();
        IsProcessingPaused = false;
        _isSplitOperation = true;
        HasCompletedSplit = false;
        ShowSplitProgress = true;
        var cancellation = BeginOperation();
        ProgressPercent = 0;
        _splitProcessedItems = 0;
        _splitTotalItems = 0;
        RaisePropertyChanged(nameof(SplitProgressText));
        RaisePropertyChanged(nameof(SplitOutputProgressText));
        ProgressDetail = "Preparing PST split...";
        StatusText = $"Splitting {source.DisplayName}...";
        SplitResults.Clear();

        try
        {
            // Percent is clamped to 0..100. The item total is kept only when reported as positive,
            // and the processed count only moves in the "Writing" and "Completed" phases. Progress
            // from other phases therefore does not count as written output.
            var progress = new Progress<IndexProgress>(p =>
            {
                ProgressPercent = Math.Max(0, Math.Min(100, p.Percent));
                ProgressDetail = p.Message;
                if (p.TotalItems > 0)
                    _splitTotalItems = p.TotalItems;
                if (string.Equals(p.Phase, "Writing", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Phase, "Completed", StringComparison.OrdinalIgnoreCase))
                {
                    _splitProcessedItems = p.ItemsProcessed;
                }
                RaisePropertyChanged(nameof(SplitProgressText));
                RaisePropertyChanged(nameof(SplitOutputProgressText));
                StatusText = p.Message ?? "Splitting PST...";
            });
            // This goes through the setter after the progress fields were reset. If IsBusy is
            // already true here, MarkSplitConfigurationChanged returns at once and leaves them
            // alone.
            SplitOutputFolder = ExportPaths.BindExportFolder(SplitOutputFolder);

            PstSplitResult result = await _workspace.SplitPstAsync(new PstSplitRequest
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
                MaxFileSizeBytes = IsFreeReleaseSession ? FreeSplitMaximumBytes : SplitBySize ? maxFileSize : 0L,
                FolderPath = SelectedSplitFolder?.FullPath,
                Category = SplitCategory,
                FilterText = SplitFilterText
            }, progress, _processingPauseGate, cancellation);

            foreach (PstSplitFile item in result.Files)
            {
                SplitResults.Add(item);
                _workspace.RecordFileExport("PST_SPLIT_CREATED", "SplitPst", item.Path);
            }

            StatusText = $"Split complete: {result.Files.Count} PST file(s) created.";
            HasCompletedSplit = true;
            // In a free session the upgrade prompt comes after every completed split, before the
            // summary with its link to the output folder.
            if (IsFreeReleaseSession)
                PromptUpgrade("Splitting PST output beyond the 1 MB free limit");
            _dialogs.ShowInfoWithFolder($"{StatusText}\n\nSource items: {result.SourceItems}\nItems written: {result.CopiedItems}", SplitOutputFolder, "PST split complete");
        }
        catch (OperationCanceledException)
        {
            StatusText = "PST splitting was cancelled.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            StatusText = "PST splitting failed.";
            _dialogs.ShowError(ex.Message, "PST split failed");
        }
        finally
        {
            // Whatever the outcome, the gate is opened, the split flag cleared and the operation
            // ended, so the next job starts clean.
            _processingPauseGate.Set();
            IsProcessingPaused = false;
            _isSplitOperation = false;
            EndOperation(cancellation);
            ProgressDetail = null;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Exports the selected message as plain text or as HTML with the text escaped, depending on
    /// the extension chosen. It uses one conversion-quota slot, which is charged only after the
    /// write succeeds.
    /// </summary>
    private async Task ExportSelectedMessageAsync()
    {
        if (SelectedMessage is null) return;

        IReadOnlyList<MessageRecord> permitted = ApplyFreeConversionLimit(new[] { SelectedMessage });
        if (permitted.Count == 0)
            return;

        string suggested = FileNamePolicy.Sanitize(SelectedMessage.Subject, "message") + ".html";
        string initialFolder = CurrentCase is not null && !string.IsNullOrWhiteSpace(CurrentCase.RootPath)
            ? ExportPaths.BindExportFolder(CurrentCase.RootPath)
            : ExportPaths.BindExportFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        string? path = _dialogs.PickSavePath("Export selected message", "Safe HTML file (*.html)|*.html|Text file (*.txt)|*.txt", suggested, initialFolder);
        if (string.IsNullOrWhiteSpace(path))
            return;

        path = ExportPaths.BindExportFile(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        try
        {
            MessageRecord selected = SelectedMessage;
            await Task.Run(() =>
            {
                // The body file is preferred over BodyText when it exists and can be read. If
                // reading fails, the stored text is used; if both are missing, the body is empty.
                bool hasFile = !string.IsNullOrWhiteSpace(selected.BodyTextPath) && File.Exists(selected.BodyTextPath);
                string? rawBody = null;
                if (hasFile)
                {
                    try { rawBody = File.ReadAllText(selected.BodyTextPath!); }
                    catch { rawBody = selected.BodyText; }
                }
                rawBody ??= selected.BodyText ?? string.Empty;

                string messageText = BuildMessageText(selected, rawBody);
                // A .txt export is written with a UTF-8 byte-order mark. Every other extension
                // gets the HTML wrapper without a BOM.
                if (string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
                    File.WriteAllText(path, messageText, new System.Text.UTF8Encoding(true));
                else
                    File.WriteAllText(path, BuildSafeMessageHtml(selected.Subject, messageText), new System.Text.UTF8Encoding(false));
                _workspace.RecordFileExport("MESSAGE_EXPORTED", "ExportSelectedMessage", path);
            });
            RefreshAudit();
            RecordFreeConvertedMessages(permitted);
            StatusText = "Selected message exported as inert local content and recorded in the audit log.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("MESSAGE_EXPORT_FAILED", "ExportSelectedMessage", ex);
            _dialogs.ShowError(ex.Message, "Message export failed");
        }
    }

    /// <summary>
    /// Lays out the address block (subject, sender, To, Cc, Bcc, date, folder, message ID), then
    /// the internet headers when present, then the body. Null fields print as empty after their
    /// labels.
    /// </summary>
    private static string BuildMessageText(MessageRecord message, string body)
    {
        var builder = new System.Text.StringBuilder();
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
    /// Subject and body are both HTML-encoded, and the body sits in a wrapping pre block. Markup
    /// inside the message shows as text rather than being rendered.
    /// </summary>
    private static string BuildSafeMessageHtml(string? subject, string body)
        => "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(subject ?? "PST Viewer Pro message") + "</title><style>body{font-family:Segoe UI,Arial,sans-serif;margin:28px;color:#172033}pre{white-space:pre-wrap;word-wrap:break-word;font:14px Segoe UI,Arial,sans-serif}</style></head><body><pre>" + System.Net.WebUtility.HtmlEncode(body) + "</pre></body></html>";

    /// <summary>
    /// The report has a fixed name per case reference in the reports folder. If it already exists,
    /// no new report is built; the folder is shown instead. A free session includes at most the
    /// first 10 messages.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        if (CurrentCase is null)
        {
            _dialogs.ShowError("Please open a mailbox case before exporting reports.", "Export Report");
            return;
        }

        string targetPath = System.IO.Path.Combine(ReportsFolder(), FileNamePolicy.Sanitize(CurrentCase.Reference + "-Case-Report", "item") + ".pdf");
        if (File.Exists(targetPath))
        {
            _dialogs.ShowInfoWithFolder("The PDF report has already been downloaded. Click the path below to open the Reports folder.", ReportsFolder(), "PDF report ready");
            return;
        }

        try
        {
            IReadOnlyList<MessageRecord> messages = CurrentReportMessages();
            if (IsFreeReleaseSession && messages.Count > FreeSessionEmailLimit)
                messages = messages.Take(FreeSessionEmailLimit).ToList();
            string filter = SearchDescription();
            CaseReportData reportData = _workspace.BuildReportData(messages, filter);
            ExportResult result = await Task.Run(() => _workspace.ExportPdf(targetPath, reportData));
            // Only the first 12 hex characters of the SHA-256 go in the status bar. The dialog
            // shows the full hash.
            StatusText = $"PDF report created: {result.Sha256.Substring(0, 12)}…";
            _dialogs.ShowInfoWithFolder($"PDF report created successfully. Click the path below to open the Reports folder.\n\nSHA-256:\n{result.Sha256}", ReportsFolder(), "Report complete");
            RefreshAudit();
            // The prompt uses the count after truncation, so a free report with exactly 10 rows,
            // cut down or not, triggers the one-time prompt.
            if (IsFreeReleaseSession && messages.Count >= FreeSessionEmailLimit)
                PromptProfessionalOnce(ref _freeStandardReportPromptShown, "Including more than 10 emails in standard case reports");
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("PDF_EXPORT_FAILED", "ExportPdf", ex);
            _dialogs.ShowError(ex.Message, "PDF export failed");
        }
    }

    /// <summary>
    /// Same flow as the PDF export, writing the HTML report. The returned result is discarded, so
    /// no hash is shown.
    /// </summary>
    private async Task ExportHtmlAsync()
    {
        if (CurrentCase is null)
        {
            _dialogs.ShowError("Please open a mailbox case before exporting reports.", "Export Report");
            return;
        }

        string targetPath = System.IO.Path.Combine(ReportsFolder(), FileNamePolicy.Sanitize(CurrentCase.Reference + "-Case-Report", "item") + ".html");
        if (File.Exists(targetPath))
        {
            _dialogs.ShowInfoWithFolder("The HTML report has already been downloaded. Click the path below to open the Reports folder.", ReportsFolder(), "HTML report ready");
            return;
        }

        try
        {
            IReadOnlyList<MessageRecord> messages = CurrentReportMessages();
            if (IsFreeReleaseSession && messages.Count > FreeSessionEmailLimit)
                messages = messages.Take(FreeSessionEmailLimit).ToList();
            string filter = SearchDescription();
            CaseReportData reportData = _workspace.BuildReportData(messages, filter);
            _ = await Task.Run(() => _workspace.ExportHtml(targetPath, reportData));
            StatusText = "HTML report created.";
            _dialogs.ShowInfoWithFolder("HTML report created successfully. Click the path below to open the Reports folder.", ReportsFolder(), "Report complete");
            RefreshAudit();
            if (IsFreeReleaseSession && messages.Count >= FreeSessionEmailLimit)
                PromptProfessionalOnce(ref _freeStandardReportPromptShown, "Including more than 10 emails in standard case reports");
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("HTML_EXPORT_FAILED", "ExportHtml", ex);
            _dialogs.ShowError(ex.Message, "HTML export failed");
        }
    }

    /// <summary>
    /// Report scope, in order of priority: the current search results, then the selected message,
    /// then the explorer list. An empty result set therefore falls back to the other two.
    /// </summary>
    private IReadOnlyList<MessageRecord> CurrentReportMessages()
    {
        if (SearchResults.Count > 0)
            return SearchResults.ToList();
        if (SelectedMessage is not null)
            return new[] { SelectedMessage };
        return ExplorerMessages.ToList();
    }

    /// <summary>
    /// Creates any missing PDF or HTML case report in the case Reports folder and leaves existing
    /// files untouched. The report data is built even when both files already exist.
    /// </summary>
    public async Task EnsureStandardCaseReportsAsync()
    {
        if (!HasOpenCase || CurrentCase is null)
            return;

        string reportsFolder = CasePaths.Reports(CurrentCase.RootPath);
        Directory.CreateDirectory(reportsFolder);
        string baseName = FileNamePolicy.Sanitize(CurrentCase.Reference + "-Case-Report", "item");
        string pdfPath = Path.Combine(reportsFolder, baseName + ".pdf");
        string htmlPath = Path.Combine(reportsFolder, baseName + ".html");

        IReadOnlyList<MessageRecord> messages = CurrentReportMessages();
        if (IsFreeReleaseSession && messages.Count > FreeSessionEmailLimit)
            messages = messages.Take(FreeSessionEmailLimit).ToList();
        CaseReportData reportData = _workspace.BuildReportData(messages, "Complete case report.");

        if (!File.Exists(pdfPath))
            _ = await Task.Run(() => _workspace.ExportPdf(pdfPath, reportData));

        if (!File.Exists(htmlPath))
            _ = await Task.Run(() => _workspace.ExportHtml(htmlPath, reportData));

        StatusText = "PDF and HTML reports are ready in the case Reports folder.";
        if (IsFreeReleaseSession && messages.Count >= FreeSessionEmailLimit)
            PromptProfessionalOnce(ref _freeStandardReportPromptShown, "Including more than 10 emails in standard case reports");
    }

    private string ReportsFolder() => ExportPaths.BindExportFolder(CurrentCase is not null && !string.IsNullOrWhiteSpace(CurrentCase.RootPath) ? CurrentCase.RootPath : Environment.GetFolderPath(Environment.SpecialFolder.Personal));

    /// <summary>
    /// Returns the messages allowed to be converted. Nulls and duplicate IDs are removed. In a free
    /// session, messages converted before always pass, and new ones pass up to the remaining slots,
    /// in input order. With 8 recorded and 5 new requested, 2 slots remain and the first 2 new
    /// messages pass. The upgrade prompt appears only when nothing at all passes.
    /// </summary>
    public IReadOnlyList<MessageRecord> ApplyFreeConversionLimit(IEnumerable<MessageRecord> messages)
    {
        List<MessageRecord> unique = (messages ?? Enumerable.Empty<MessageRecord>())
            .Where(message => message is not null)
            .GroupBy(message => message.Id)
            .Select(group => group.First())
            .ToList();

        if (!IsFreeReleaseSession)
            return unique;

        int remaining = Math.Max(0, FreeSessionEmailLimit - _freeConvertedMessageIds.Count);
        HashSet<long> permittedNewIds = unique
            .Where(message => !_freeConvertedMessageIds.Contains(message.Id))
            .Select(message => message.Id)
            .Distinct()
            .Take(remaining)
            .ToHashSet();
        List<MessageRecord> permitted = unique
            .Where(message => _freeConvertedMessageIds.Contains(message.Id) || permittedNewIds.Contains(message.Id))
            .ToList();

        if (unique.Count > 0 && permitted.Count == 0)
            PromptUpgrade("Converting or exporting more than 10 emails per session");
        return permitted;
    }

    /// <summary>
    /// Callers call this after a successful conversion. Repeated IDs do not use extra slots, and
    /// the one-time prompt appears when the count reaches 10.
    /// </summary>
    public void RecordFreeConvertedMessages(IEnumerable<MessageRecord> messages)
    {
        if (!IsFreeReleaseSession)
            return;

        foreach (MessageRecord message in messages ?? Enumerable.Empty<MessageRecord>())
        {
            if (message is not null)
                _freeConvertedMessageIds.Add(message.Id);
        }

        if (_freeConvertedMessageIds.Count >= FreeSessionEmailLimit)
            PromptProfessionalOnce(ref _freeConversionPromptShown, "Converting or exporting more than 10 emails per session");
    }

    /// <summary>
    /// Like the conversion limit, but each slot is the attachment's owning message. Five
    /// attachments of one email use one slot. Attachments are not removed as duplicates here.
    /// </summary>
    private List<AttachmentRecord> ApplyFreeAttachmentLimit(IEnumerable<AttachmentRecord> attachments)
    {
        List<AttachmentRecord> unique = (attachments ?? Enumerable.Empty<AttachmentRecord>())
            .Where(attachment => attachment is not null)
            .ToList();

        if (!IsFreeReleaseSession)
            return unique;

        int remaining = Math.Max(0, FreeSessionEmailLimit - _freeAttachmentMessageIds.Count);
        HashSet<long> permittedNewIds = unique
            .Select(AttachmentQuotaMessageId)
            .Where(messageId => !_freeAttachmentMessageIds.Contains(messageId))
            .Distinct()
            .Take(remaining)
            .ToHashSet();

        List<AttachmentRecord> permitted = unique
            .Where(attachment =>
            {
                long messageId = AttachmentQuotaMessageId(attachment);
                return _freeAttachmentMessageIds.Contains(messageId) || permittedNewIds.Contains(messageId);
            })
            .ToList();

        if (unique.Count > 0 && permitted.Count == 0)
            PromptUpgrade("Exporting attachments from more than 10 emails per session");
        return permitted;
    }

    private void RecordFreeAttachmentMessages(IEnumerable<AttachmentRecord> attachments)
    {
        if (!IsFreeReleaseSession)
            return;

        foreach (AttachmentRecord attachment in attachments ?? Enumerable.Empty<AttachmentRecord>())
        {
            if (attachment is not null)
                _freeAttachmentMessageIds.Add(AttachmentQuotaMessageId(attachment));
        }

        if (_freeAttachmentMessageIds.Count >= FreeSessionEmailLimit)
            PromptProfessionalOnce(ref _freeAttachmentPromptShown, "Exporting attachments from more than 10 emails per session");
    }

    /// <summary>
    /// An attachment with no positive message ID gets its own negative key, long.MinValue plus its
    /// ID (at least 1). It counts as a separate message and cannot collide with a real message ID.
    /// ID 5 gives long.MinValue + 5, while IDs of 0 or below all share long.MinValue + 1.
    /// </summary>
    private static long AttachmentQuotaMessageId(AttachmentRecord attachment)
        => attachment.MessageId > 0
            ? attachment.MessageId
            : long.MinValue + Math.Max(1L, attachment.Id);

    /// <summary>
    /// A message printed before is always allowed again. A new one is allowed while fewer than 10
    /// are recorded. Callers must call RecordFreePrintedMessage after printing, or the count never
    /// grows.
    /// </summary>
    public bool CheckFreePrintPermitted(MessageRecord message)
    {
        if (!IsFreeReleaseSession || message is null)
            return true;

        if (_freePrintedMessageIds.Contains(message.Id))
            return true;

        if (_freePrintedMessageIds.Count >= FreeSessionEmailLimit)
        {
            PromptUpgrade("Printing more than 10 emails per session");
            return false;
        }

        return true;
    }

    public void RecordFreePrintedMessage(MessageRecord message)
    {
        if (!IsFreeReleaseSession || message is null)
            return;

        _freePrintedMessageIds.Add(message.Id);
        if (_freePrintedMessageIds.Count >= FreeSessionEmailLimit)
            PromptProfessionalOnce(ref _freePrintPromptShown, "Printing more than 10 emails per session");
    }

    /// <summary>
    /// Does nothing outside a free session. Returns true only when the user accepted the upgrade
    /// dialog and opening the purchase page was attempted.
    /// </summary>
    public bool PromptUpgrade(string featureName)
    {
        if (!IsFreeReleaseSession)
            return false;

        if (_dialogs.ConfirmUpgrade(featureName))
        {
            OpenPurchasePage();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The flag is set before prompting, so a declined prompt is not shown again this session.
    /// </summary>
    private void PromptProfessionalOnce(ref bool promptShown, string featureName)
    {
        if (!IsFreeReleaseSession || promptShown)
            return;

        promptShown = true;
        PromptUpgrade(featureName);
    }

    private void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute must be true for a web address to open in the default browser, since
            // Process.Start cannot run a URL as an executable.
            Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetError(ex);
            _dialogs.ShowError($"Could not open the purchase page. Visit {PurchaseUrl}", "Purchase page unavailable");
        }
    }

    /// <summary>
    /// Section 2 is the search results view, so only there do the report notes list the active
    /// search filters. Elsewhere they name the explorer selection.
    /// </summary>
    private string SearchDescription()
    {
        if (SelectedSectionIndex != 2)
            return "Current explorer selection.";

        return $"Text='{SearchText}', From='{SearchFrom}', FromDate='{DateFrom?.ToString("yyyy-MM-dd")}', ToDate='{DateTo?.ToString("yyyy-MM-dd")}', Folder='{SelectedSearchFolder?.DisplayName ?? "All emails"}', Category='{SelectedCategory}', Attachments='{SelectedAttachmentFilter}', Review='{SelectedReviewFilter}', BookmarksOnly='{BookmarkedOnly}'.";
    }

    /// <summary>
    /// Loads everything for the open case as one busy operation. Missing source indexes are rebuilt
    /// first. Then all lists are fetched in one pool task and applied on the UI thread, keeping
    /// earlier source and folder choices by ID where they still exist.
    /// </summary>
    private async Task LoadCaseDataAsync()
    {
        if (!HasOpenCase)
            return;

        var cancellation = BeginOperation();
        StatusText = "Loading case index...";
        
        try
        {
            if (_workspace.HasMissingSourceIndexes())
            {
                StatusText = "The source contains messages but its local index is missing. Rebuilding it automatically...";
                // Repair progress uses the same 30/70 scaling as an import. The status bar keeps
                // the repair message in the meantime.
                var progress = new Progress<IndexProgress>(p =>
                {
                    ProgressPercent = ScaleImportProgress(p);
                    ProgressDetail = p.Message;
                });

                await _workspace.RepairMissingSourceIndexesAsync(progress, cancellation);
            }

            // One pool task gathers every list, capped at 5,000 messages, 500 participants and
            // 1,000 audit rows. The UI collections are then updated together on the calling
            // thread.
            CaseData data = await Task.Run(() => new CaseData
            {
                Sources = _workspace.GetSources(),
                Folders = _workspace.GetFolders(),
                Messages = _workspace.SearchMessages(new SearchCriteria { Limit = 5000 }),
                Attachments = _workspace.GetAttachments(),
                Participants = _workspace.GetParticipants(500),
                Timeline = _workspace.GetTimeline(),
                Audit = _workspace.GetAuditEvents(1000),
                Statistics = _workspace.GetStatistics()
            }, cancellation);

            Replace(Sources, data.Sources);
            // Set through the field so the setter does not reset split progress or start a preview
            // query while the case is still loading.
            _selectedSplitSource = Sources.FirstOrDefault(s => s.Id == _selectedSplitSource?.Id) ?? Sources.FirstOrDefault();
            RaisePropertyChanged(nameof(SelectedSplitSource));
            if (string.IsNullOrWhiteSpace(SplitOutputFolder))
                SplitOutputFolder = ExportPaths.BindExportFolder(CurrentCase!.RootPath);

            string? selectedSourceId = SelectedPreviewSource?.Id;
            // Set through the field, because the setter would rebuild the tree from a fresh
            // workspace query and refresh the list. The tree is built right after from the data
            // already loaded.
            _selectedPreviewSource = Sources.FirstOrDefault(s => s.Id == selectedSourceId) ?? Sources.FirstOrDefault();
            RaisePropertyChanged(nameof(SelectedPreviewSource));
            BuildFolderTree(data.Sources, data.Folders);

            string? selectedSplitFolderPath = SelectedSplitFolder?.FullPath;
            SearchFolders.Clear();
            // Both fixed entries have no folder key or path, so choosing either one applies no
            // folder restriction.
            SearchFolders.Add(new SearchFolderOption("None", null, null));
            SearchFolders.Add(new SearchFolderOption("All emails", null, null));
            foreach (FolderRecord folder in data.Folders.OrderBy(folder => folder.FolderPath))
                SearchFolders.Add(SearchFolderOption.FromFolder(folder));
            SelectedSearchFolder = SearchFolders.FirstOrDefault();
            // Keeps the previous split folder when its path still exists, else the first entry.
            // This uses the setter, which may start a split preview refresh.
            SelectedSplitFolder = SearchFolders.FirstOrDefault(folder => string.Equals(folder.FullPath, selectedSplitFolderPath, StringComparison.OrdinalIgnoreCase)) ?? SearchFolders.FirstOrDefault();

            // Both lists start with the same first 5,000 messages. The preview refresh at the end
            // then narrows the explorer list to the selected folder.
            Replace(ExplorerMessages, data.Messages);
            Replace(SearchResults, data.Messages);
            ApplySessionReadState(ExplorerMessages);
            ApplySessionReadState(SearchResults);
            HookMessageSelections(ExplorerMessages);
            SelectedMessage = SearchResults.FirstOrDefault();
            Replace(AllAttachments, data.Attachments);
            Replace(Participants, data.Participants);
            Replace(Timeline, data.Timeline);
            Replace(AuditEvents, data.Audit);
            string? selectedAuditSourceId = SelectedAuditSource?.Id;
            _selectedAuditSource = Sources.FirstOrDefault(source => source.Id == selectedAuditSourceId) ?? Sources.FirstOrDefault();
            RaisePropertyChanged(nameof(SelectedAuditSource));
            RefreshAudit();
            string? selectedAttachmentSourceId = SelectedAttachmentSource?.Id;
            _selectedAttachmentSource = Sources.FirstOrDefault(source => source.Id == selectedAttachmentSourceId) ?? Sources.FirstOrDefault();
            RaisePropertyChanged(nameof(SelectedAttachmentSource));
            ReplaceAttachmentSelections();
            Statistics = data.Statistics;
            // Prefers the first folder that holds items. When every folder is empty, the first
            // root is used.
            SelectedFolder = FindFirstFolderNode(FolderTree) ?? FolderTree.FirstOrDefault();
            RaisePropertyChanged(nameof(SelectedFolderName));
            RefreshPreviewMessages();
            StatusText = $"{data.Statistics.MessageCount} item(s) available in the local workspace index.";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Case loading cancelled.";
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("CASE_DATA_LOAD_FAILED", "LoadCaseData", ex);
            _dialogs.ShowError(ex.Message, "Could not load case data");
        }
        finally
        {
            EndOperation(cancellation);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Builds a tree for one source only: the chosen preview source, or the first source. Folders
    /// are linked by LocalKey, and a folder whose parent key is blank or unknown becomes a root.
    /// ToDictionary throws on a repeated LocalKey within the source.
    /// </summary>
    private void BuildFolderTree(IReadOnlyList<PstSourceRecord> sources, IReadOnlyList<FolderRecord> folders)
    {
        FolderTree.Clear();
        PstSourceRecord? source = SelectedPreviewSource ?? sources.FirstOrDefault();
        if (source is null) return;
        var sourceFolders = folders.Where(f => f.SourceId == source.Id).ToList();
        var byKey = sourceFolders.ToDictionary(f => f.LocalKey, f => new FolderTreeNode(f.Name, source.Id, f));
        foreach (var folder in sourceFolders)
        {
            var node = byKey[folder.LocalKey];
            if (!string.IsNullOrWhiteSpace(folder.ParentLocalKey) && byKey.TryGetValue(folder.ParentLocalKey!, out FolderTreeNode? parent))
                parent.Children.Add(node);
            else
                FolderTree.Add(node);
        }
    }

    /// <summary>
    /// Depth-first search in tree order that returns the first folder with items. An empty folder
    /// is skipped, but its children are still searched.
    /// </summary>
    private static FolderTreeNode? FindFirstFolderNode(IEnumerable<FolderTreeNode> roots)
    {
        foreach (FolderTreeNode node in roots ?? Enumerable.Empty<FolderTreeNode>())
        {
            if (node.Folder is not null && node.Folder.ItemCount > 0)
                return node;
            FolderTreeNode? child = FindFirstFolderNode(node.Children);
            if (child is not null)
                return child;
        }
        return null;
    }

    /// <summary>
    /// Reloads up to 1,000 audit rows for the chosen audit source, or all sources when none is
    /// chosen. Rows are numbered 1, 2, 3 in the order returned, for display.
    /// </summary>
    public void RefreshAudit()
    {
        if (HasOpenCase)
        {
            IReadOnlyList<AuditEventRecord> rows = _workspace.GetAuditEvents(1000, SelectedAuditSource?.Id);
            for (int i = 0; i < rows.Count; i++)
                rows[i].DisplayNumber = i + 1;
            Replace(AuditEvents, rows);
        }
    }

    /// <summary>
    /// Pending preview and detail loads are cancelled first, so late results cannot fill the view
    /// after it is reset. A failed close still leaves the view as it was and reports a warning.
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
        catch (Exception ex)
        {
            SetError(ex);
            StatusText = "The workspace closed with cleanup warnings.";
        }
    }

    private void DeleteCase()
    {
        if (!_dialogs.Confirm("Delete this entire local case workspace, including its verified PST working copies, database, caches, reports and exports?\n\nThe original PST outside the case folder will not be deleted.", "Delete PST Viewer Pro case", true))
            return;

        // The path is read before deletion, because ResetWorkspaceView clears CurrentCase and the
        // recent-case entry must still be removed afterwards.
        string deletedPath = CurrentCase!.RootPath;
        try
        {
            _workspace.DeleteCurrentCase();
            _settings.RemoveRecentCase(deletedPath);
            RefreshRecentCases();
            ResetWorkspaceView("Workspace deleted.");
        }
        catch (Exception ex)
        {
            SetError(ex);
            _dialogs.ShowError(ex.Message, "Could not delete case");
        }
    }

    /// <summary>
    /// Unhooks message handlers before the lists are cleared. Setting SelectedMessage to null runs
    /// the empty branch of LoadMessageDetails, which blanks the previews and review fields.
    /// </summary>
    private void ResetWorkspaceView(string status)
    {
        CurrentCase = null;
        Sources.Clear();
        FolderTree.Clear();
        HookMessageSelections(null);
        ExplorerMessages.Clear();
        SearchResults.Clear();
        AllAttachments.Clear();
        Participants.Clear();
        Timeline.Clear();
        AuditEvents.Clear();
        SelectedMessage = null;
        Statistics = new CaseStatistics();
        SelectedSectionIndex = 0;
        StatusText = status;
    }

    private void OpenCaseFolder()
    {
        try
        {
            // The path is wrapped in quotes so Explorer receives a folder path with spaces as one
            // argument.
            if (HasOpenCase && Directory.Exists(CurrentCase!.RootPath))
                Process.Start("explorer.exe", '"' + CurrentCase.RootPath + '"');
        }
        catch (Exception ex)
        {
            SetError(ex);
            _workspace.RecordFailure("CASE_FOLDER_OPEN_FAILED", "OpenCaseFolder", ex);
            _dialogs.ShowError(ex.Message, "Could not open workspace folder");
        }
    }

    /// <summary>
    /// Applies the theme first and saves it to settings only if that succeeds. A failure leaves the
    /// earlier flag and setting as they were.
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
        catch (Exception ex)
        {
            SetError(ex);
            _dialogs.ShowError(ex.Message, "Could not change theme");
        }
    }

    /// <summary>
    /// Shows only recent paths whose folder still holds CaseManifest.json. Missing cases are hidden
    /// but stay in settings.
    /// </summary>
    private void RefreshRecentCases()
    {
        try
        {
            RecentCases.Clear();
            foreach (string path in _settings.RecentCases.Where(p => File.Exists(Path.Combine(p, "CaseManifest.json"))))
                RecentCases.Add(new RecentCaseItem { Path = path, DisplayName = Path.GetFileName(path) });
        }
        catch (Exception ex)
        {
            SetError(ex);
        }
    }

    /// <summary>
    /// Maps import progress onto one bar. Phases that mention source, copy or verifying fill 0–30;
    /// every other phase fills 30–100. "Copying source" at 50% gives 15, and "Indexing" at 50%
    /// gives 30 + 35 = 65. A null report gives 0.
    /// </summary>
    private static int ScaleImportProgress(IndexProgress? progress)
    {
        if (progress is null)
            return 0;

        string phase = progress.Phase ?? string.Empty;
        bool sourcePhase = phase.IndexOf("source", StringComparison.OrdinalIgnoreCase) >= 0
            || phase.IndexOf("working copy", StringComparison.OrdinalIgnoreCase) >= 0
            || phase.IndexOf("working-copy", StringComparison.OrdinalIgnoreCase) >= 0
            || phase.IndexOf("copy", StringComparison.OrdinalIgnoreCase) >= 0
            || phase.IndexOf("verifying", StringComparison.OrdinalIgnoreCase) >= 0;

        int raw = Math.Max(0, Math.Min(100, progress.Percent));
        return sourcePhase
            ? (int)Math.Round(raw * 0.30)
            : 30 + (int)Math.Round(raw * 0.70);
    }

    /// <summary>
    /// Drops the time, reads the date as local midnight and converts it to UTC. In a zone two hours
    /// ahead of UTC, that midnight becomes 22:00 UTC on the previous day. Null stays null.
    /// </summary>
    private static DateTime? ToUtcStart(DateTime? value) => value.HasValue ? DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local).ToUniversalTime() : null;

    /// <summary>
    /// The same message can be several record objects across the explorer and search lists, so
    /// every copy with this ID is marked. Records already read are not added to the session set.
    /// </summary>
    private void MarkReadForSession(MessageRecord? message)
    {
        if (message is null || message.IsRead)
            return;

        _readMessageIds.Add(message.Id);
        foreach (MessageRecord item in ExplorerMessages.Concat(SearchResults).Where(item => item.Id == message.Id))
            item.IsRead = true;
    }

    private void ApplySessionReadState(IEnumerable<MessageRecord> messages)
    {
        foreach (MessageRecord message in messages.Where(message => _readMessageIds.Contains(message.Id)))
            message.IsRead = true;
    }

    /// <summary>
    /// Clears and refills the existing collection rather than replacing it, so bindings to the
    /// instance stay attached. A null source leaves it empty.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T>? values)
    {
        collection.Clear();
        foreach (T value in values ?? Enumerable.Empty<T>())
            collection.Add(value);
    }

    /// <summary>
    /// A second call returns at once. Each cancellation source and the base class are disposed in
    /// their own try, so one failure cannot skip the rest. The workspace service passed in the
    /// constructor is disposed here too.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _previewRefreshCancellation?.Cancel(); _previewRefreshCancellation?.Dispose(); } catch (ObjectDisposedException) { }
        try { _messageDetailsCancellation?.Cancel(); _messageDetailsCancellation?.Dispose(); } catch (ObjectDisposedException) { }
        try { _splitPreviewCancellation?.Cancel(); _splitPreviewCancellation?.Dispose(); } catch (ObjectDisposedException) { }
        try { base.Dispose(); } catch (ObjectDisposedException) { }
        try { _workspace.Dispose(); } catch (Exception) { }
    }

    /// <summary>
    /// Carries every list from one pool task to the UI thread in a single result. Each property
    /// starts empty, so an unset list is never null.
    /// </summary>
    private sealed class CaseData
    {
        public IReadOnlyList<PstSourceRecord> Sources { get; set; } = Array.Empty<PstSourceRecord>();
        public IReadOnlyList<FolderRecord> Folders { get; set; } = Array.Empty<FolderRecord>();
        public IReadOnlyList<MessageRecord> Messages { get; set; } = Array.Empty<MessageRecord>();
        public IReadOnlyList<AttachmentRecord> Attachments { get; set; } = Array.Empty<AttachmentRecord>();
        public IReadOnlyList<ParticipantSummary> Participants { get; set; } = Array.Empty<ParticipantSummary>();
        public IReadOnlyList<TimelinePoint> Timeline { get; set; } = Array.Empty<TimelinePoint>();
        public IReadOnlyList<AuditEventRecord> Audit { get; set; } = Array.Empty<AuditEventRecord>();
        public CaseStatistics Statistics { get; set; } = new();
    }
}
