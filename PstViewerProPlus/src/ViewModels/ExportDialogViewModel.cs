/*
 * Backs the export dialog: it holds the user's choice of up to seven output formats, the message
 * scope, the PDF and Bates options and the destination, then runs the export and reports progress
 * and a summary. The format checkboxes and the tri-state select-all box stay in step through
 * UpdateSelectionState, which recomputes the select-all value and re-announces every derived
 * display text whenever a format flag changes. StartExportAsync checks the destination and file
 * name and collects messages for the chosen scope from the MainViewModel or the
 * CaseWorkspaceService. It then calls the export service once per selected format and splits the
 * progress bar into equal slices. A CancellationTokenSource field links CancelExport to the
 * running export, and PrintNow prints the selected message from a FlowDocument built from its
 * headers and body.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Mvvm;
using PstViewer.Services;

namespace PstViewer.ViewModels;

/// <summary>
/// The title, description, counts and button text are computed on each read from the seven format
/// flags. Bindings only see new values when UpdateSelectionState raises their change notifications.
/// </summary>
public sealed class ExportDialogViewModel : ViewModelBase
{
    private readonly MainViewModel _viewer;
    private readonly CaseWorkspaceService _workspace;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Token source for the running export. StartExportAsync cancels and disposes any earlier
    /// source before creating a new one, and CancelExport signals whichever source is current.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;

    private bool _isPdfSelected;
    private bool _isPstSelected;
    private bool _isMboxSelected;
    private bool _isMsgSelected;
    private bool _isEmlSelected;
    private bool _isEmlxSelected;
    private bool _isCsvSelected;

    /// <summary>
    /// Tri-state value set by UpdateSelectionState: true when all seven formats are on, false when
    /// none are, and null for a partial selection.
    /// </summary>
    private bool? _isSelectAllChecked;
    /// <summary>
    /// Re-entrancy guard. While it is true, the select-all setter does not push its value to the
    /// formats, and format setters skip UpdateSelectionState, so bulk changes and the select-all
    /// recalculation don't trigger each other.
    /// </summary>
    private bool _isUpdatingSelection;

    private ExportScope _selectedScope;
    /// <summary>
    /// Both this field and the next are assigned through their properties in the constructor, so
    /// they hold values once construction completes.
    /// </summary>
    private string _outputFolder = null!;
    private string _baseFileName = null!;
    /// <summary>
    /// Passed to the export service in every request; ShowFileNamingOptions is true only when MSG,
    /// EML or EMLX is selected.
    /// </summary>
    private string _namingPattern = "[Date]_[From]_[Subject]";

    private string _pdfPageSize = "A4";
    private bool _isLandscape;
    private bool _includeAttachmentsList;
    private bool _enableBatesStamping;
    /// <summary>
    /// Bates defaults; StartExportAsync clamps the digit count to 1..12 and the start number to
    /// zero or more before exporting.
    /// </summary>
    private string _batesPrefix = "BATES-";
    private long _batesStartNumber = 1;
    private int _batesDigits = 6;
    private bool _includeCoverPage;

    private bool _isExporting;
    private int _exportProgressPercent;
    private string _exportStatusMessage = "Ready to export";
    private bool _hasSummary;
    private ExportSummaryResult? _summaryResult;

    public ExportDialogViewModel(MainViewModel viewer, CaseWorkspaceService workspace, IDialogService dialogs)
    {
        _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

        // Default directories
        var caseRoot = _workspace.CurrentCase?.RootPath;
        // Uses an "Exports" subfolder of the case root when a case with a non-blank root path is
        // open. Otherwise it uses "PSTViewer Exports" under the user's Documents folder
        // (SpecialFolder.Personal). Assigning through the property raises its change notification.
        OutputFolder = !string.IsNullOrWhiteSpace(caseRoot)
            ? Path.Combine(caseRoot, "Exports")
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "PSTViewer Exports");

        // Built from the case reference (or "PST" when no case is open), "-Export-" and today's
        // date as yyyyMMdd, with no time part.
        BaseFileName = (_workspace.CurrentCase?.Reference ?? "PST") + "-Export-" + System.DateTime.Now.ToString("yyyyMMdd");

        // Initialize Commands
        ToggleSelectAllCommand = new RelayCommand(_ => ToggleSelectAll());
        // The command parameter is turned into text and parsed as an ExportScope name by SetScope;
        // a null parameter reaches SetScope as null and changes nothing.
        SelectScopeCommand = new RelayCommand(p => SetScope(p?.ToString()));
        BrowseOutputFolderCommand = new RelayCommand(_ => BrowseOutputFolder());
        // Enabled only when no export is running and at least one format is ticked.
        // UpdateSelectionState calls CommandManager.InvalidateRequerySuggested so WPF re-checks
        // this after selection changes.
        StartExportCommand = new AsyncRelayCommand(_ => StartExportAsync(), _ => !IsExporting && SelectedFormatCount > 0);
        PrintNowCommand = new RelayCommand(_ => PrintNow());
        // Enabled only while IsExporting is true.
        CancelExportCommand = new RelayCommand(_ => CancelExport(), _ => IsExporting);
        OpenOutputFolderCommand = new RelayCommand(_ => OpenOutputFolder());

        // All seven flags are false at this point, so this moves the select-all box from its
        // initial null to false and publishes the derived texts.
        UpdateSelectionState();
    }

    public MainViewModel Viewer => _viewer;
    public CaseRecord? CurrentCase => _workspace.CurrentCase;

    // --- MULTI-FORMAT SELECTION BINDINGS ---

    public bool IsPdfSelected
    {
        get => _isPdfSelected;
        // Each format setter reacts only when SetProperty reports a real change.
        // OnFormatSelectionChanged itself returns early while SetAllFormats is running, because
        // that method refreshes once at its end.
        set { if (SetProperty(ref _isPdfSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool IsPstSelected
    {
        get => _isPstSelected;
        set { if (SetProperty(ref _isPstSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool IsMboxSelected
    {
        get => _isMboxSelected;
        set { if (SetProperty(ref _isMboxSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool IsMsgSelected
    {
        get => _isMsgSelected;
        set { if (SetProperty(ref _isMsgSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool IsEmlSelected
    {
        get => _isEmlSelected;
        set { if (SetProperty(ref _isEmlSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool IsEmlxSelected
    {
        get => _isEmlxSelected;
        set { if (SetProperty(ref _isEmlxSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool IsCsvSelected
    {
        get => _isCsvSelected;
        set { if (SetProperty(ref _isCsvSelected, value)) OnFormatSelectionChanged(); }
    }

    public bool? IsSelectAllChecked
    {
        get => _isSelectAllChecked;
        set
        {
            // An equal value returns early, so repeated bindings don't cascade into SetAllFormats.
            if (_isSelectAllChecked == value) return;
            _isSelectAllChecked = value;
            RaisePropertyChanged(nameof(IsSelectAllChecked));

            // A user click is pushed to the formats, and a null from the checkbox counts as
            // unchecked, so it clears all seven. When UpdateSelectionState assigns the value the
            // guard is set and nothing cascades.
            if (!_isUpdatingSelection)
            {
                SetAllFormats(value == true);
            }
        }
    }

    /// <summary>
    /// Rebuilds the list on every read by checking the seven flags.
    /// </summary>
    public int SelectedFormatCount => GetSelectedFormats().Count;

    /// <summary>
    /// The 7 matches the number of flags GetSelectedFormats inspects; for example, two ticked
    /// formats gives "(2/7 selected)".
    /// </summary>
    public string SelectedFormatCountDisplay => $"({SelectedFormatCount}/7 selected)";

    public string StartExportButtonText
    {
        get
        {
            var count = SelectedFormatCount;
            // Zero selected formats also shows "Start Export"; the command's CanExecute is what
            // blocks that case.
            if (count <= 1) return "Start Export";
            return $"Start Batch Export ({count} Formats)";
        }
    }

    public bool ShowPdfOptions => IsPdfSelected;
    /// <summary>
    /// The file-naming options appear when any of the three per-message file formats (EML, EMLX,
    /// MSG) is ticked.
    /// </summary>
    public bool ShowFileNamingOptions => IsEmlSelected || IsEmlxSelected || IsMsgSelected;

    public string FormatTitle
    {
        get
        {
            var list = GetSelectedFormats();
            if (list.Count == 0) return "No Format Selected";
            if (list.Count == 1)
            {
                // With exactly one format a fixed title is returned per format; the default arm
                // covers enum values not listed here.
                return list[0] switch
                {
                    ExportFormat.Pdf => "Export to PDF with Advanced Settings",
                    ExportFormat.Pst => "Export All Data to Standalone PST",
                    ExportFormat.Mbox => "Convert Emails to Standard MBOX",
                    ExportFormat.Msg => "Convert Items to Outlook MSG Format",
                    ExportFormat.Eml => "Export Emails to Universal EML Format",
                    ExportFormat.Emlx => "Export Emails to Apple Mail EMLX Format",
                    ExportFormat.Csv => "Export PST Metadata & Analytics to CSV",
                    _ => "Export Mailbox Data"
                };
            }
            // For several formats the enum names are upper-cased and joined, e.g. Pdf and Csv give
            // "Batch Export (2 Formats: PDF, CSV)".
            var names = string.Join(", ", list.Select(f => f.ToString().ToUpperInvariant()));
            return $"Batch Export ({list.Count} Formats: {names})";
        }
    }

    public string FormatDescription
    {
        get
        {
            var list = GetSelectedFormats();
            if (list.Count == 0) return "Select one or more formats on the left to export messages.";
            if (list.Count == 1)
            {
                return list[0] switch
                {
                    ExportFormat.Pdf => "Produce forensic, paginated PDF documents with optional Bates stamping, customizable page size/orientation, and attachment listings.",
                    ExportFormat.Pst => "Create a standalone, clean Outlook .pst archive containing selected emails and folder structures.",
                    ExportFormat.Mbox => "Package emails into standard RFC 822 mboxrd format, compatible with Mozilla Thunderbird, Apple Mail, and Unix mail tools.",
                    ExportFormat.Msg => "Extract items as individual Outlook .msg files preserving headers, sender, recipients, and content.",
                    ExportFormat.Eml => "Export messages to standard RFC 822 .eml MIME files readable by Windows Mail, Thunderbird, and any email client.",
                    ExportFormat.Emlx => "Export messages to macOS Apple Mail .emlx files with native byte-count prefixes and XML plist metadata.",
                    ExportFormat.Csv => "Generate a comprehensive spreadsheet with complete metadata columns: dates, senders, recipients, subject, attachment counts, size, and security status.",
                    _ => string.Empty
                };
            }
            // Shared text for any batch of two or more formats; only the count varies.
            return $"Simultaneous multi-format batch export. All {list.Count} selected formats will be exported and organized into the selected destination folder in a single operation.";
        }
    }

    public string SummarySubtitle
    {
        get
        {
            var formats = GetSelectedFormats();
            // Uses enum names exactly as declared rather than upper-cased, e.g. Pdf and Csv give
            // "(2 formats: Pdf, Csv)".
            if (formats.Count > 1) return $"({formats.Count} formats: {string.Join(", ", formats)})";
            if (formats.Count == 1) return $"({formats[0]})";
            return string.Empty;
        }
    }

    public ExportScope SelectedScope
    {
        get => _selectedScope;
        set
        {
            // The three scope flags and the item-count text are derived from the scope, so they
            // are re-announced only when the scope actually changes.
            if (SetProperty(ref _selectedScope, value))
            {
                RaisePropertyChanged(nameof(IsAllMessagesScope));
                RaisePropertyChanged(nameof(IsCurrentFolderScope));
                RaisePropertyChanged(nameof(IsSelectedMessageScope));
                RaisePropertyChanged(nameof(TargetItemCountText));
            }
        }
    }

    public bool IsAllMessagesScope => SelectedScope == ExportScope.AllMessages;
    public bool IsCurrentFolderScope => SelectedScope == ExportScope.CurrentFolder;
    public bool IsSelectedMessageScope => SelectedScope == ExportScope.SelectedMessage;

    public string TargetItemCountText
    {
        get
        {
            int count;
            switch (SelectedScope)
            {
                case ExportScope.CurrentFolder:
                    // Counts the messages currently listed in the explorer, which is the same list
                    // a folder-scope export later copies.
                    count = _viewer.ExplorerMessages.Count;
                    var folderName = _viewer.SelectedFolder?.Name ?? "Selected Folder";
                    return $"{count:N0} item(s) in folder '{folderName}'";

                case ExportScope.SelectedMessage:
                    // This scope covers at most one message, so the text is either 0 or 1.
                    if (_viewer.SelectedMessage == null) return "0 selected messages";
                    return $"1 selected message";

                case ExportScope.AllMessages:
                default:
                    // Prefers the mailbox statistics total and falls back to the loaded list when
                    // the statistic is 0; e.g. statistics 0 and 250 listed messages give "250
                    // item(s) across entire mailbox".
                    count = _viewer.Statistics.MessageCount > 0 ? _viewer.Statistics.MessageCount : _viewer.ExplorerMessages.Count;
                    return $"{count:N0} item(s) across entire mailbox";
            }
        }
    }

    // --- PDF PROPERTIES ---

    public string PdfPageSize
    {
        get => _pdfPageSize;
        set => SetProperty(ref _pdfPageSize, value);
    }

    public bool IsLandscape
    {
        get => _isLandscape;
        set => SetProperty(ref _isLandscape, value);
    }

    public bool IncludeAttachmentsList
    {
        get => _includeAttachmentsList;
        set => SetProperty(ref _includeAttachmentsList, value);
    }

    public bool EnableBatesStamping
    {
        get => _enableBatesStamping;
        set => SetProperty(ref _enableBatesStamping, value);
    }

    public string BatesPrefix
    {
        get => _batesPrefix;
        set => SetProperty(ref _batesPrefix, value);
    }

    public long BatesStartNumber
    {
        get => _batesStartNumber;
        set => SetProperty(ref _batesStartNumber, value);
    }

    public int BatesDigits
    {
        get => _batesDigits;
        set => SetProperty(ref _batesDigits, value);
    }

    public bool IncludeCoverPage
    {
        get => _includeCoverPage;
        set => SetProperty(ref _includeCoverPage, value);
    }

    // --- OUTPUT BINDINGS ---

    public string OutputFolder
    {
        get => _outputFolder;
        set => SetProperty(ref _outputFolder, value);
    }

    public string BaseFileName
    {
        get => _baseFileName;
        set => SetProperty(ref _baseFileName, value);
    }

    public string NamingPattern
    {
        get => _namingPattern;
        set => SetProperty(ref _namingPattern, value);
    }

    public bool IsExporting
    {
        get => _isExporting;
        // Private setters: only StartExportAsync changes the running flag, the status text and the
        // summary state.
        private set => SetProperty(ref _isExporting, value);
    }

    public int ExportProgressPercent
    {
        get => _exportProgressPercent;
        // Written by the per-format progress callbacks during an export and set to 0 and 100 at
        // its start and end.
        set => SetProperty(ref _exportProgressPercent, value);
    }

    public string ExportStatusMessage
    {
        get => _exportStatusMessage;
        private set => SetProperty(ref _exportStatusMessage, value);
    }

    public bool HasSummary
    {
        get => _hasSummary;
        private set => SetProperty(ref _hasSummary, value);
    }

    public ExportSummaryResult? SummaryResult
    {
        get => _summaryResult;
        private set => SetProperty(ref _summaryResult, value);
    }

    // --- COMMANDS EXPOSED TO XAML ---
    public ICommand ToggleSelectAllCommand { get; }
    public ICommand SelectScopeCommand { get; }
    public ICommand BrowseOutputFolderCommand { get; }
    public ICommand StartExportCommand { get; }
    public ICommand PrintNowCommand { get; }
    public ICommand CancelExportCommand { get; }
    public ICommand OpenOutputFolderCommand { get; }

    // =========================================================================
    //  LOGIC & METHODS
    // =========================================================================

    /// <summary>
    /// Returns all selected formats in display order.
    /// </summary>
    public System.Collections.Generic.List<ExportFormat> GetSelectedFormats()
    {
        // The order is fixed (PDF, PST, MBOX, MSG, EML, EMLX, CSV). StartExportAsync exports in
        // this order and numbers each step "[i/n]" from it.
        var result = new System.Collections.Generic.List<ExportFormat>();
        if (IsPdfSelected) result.Add(ExportFormat.Pdf);
        if (IsPstSelected) result.Add(ExportFormat.Pst);
        if (IsMboxSelected) result.Add(ExportFormat.Mbox);
        if (IsMsgSelected) result.Add(ExportFormat.Msg);
        if (IsEmlSelected) result.Add(ExportFormat.Eml);
        if (IsEmlxSelected) result.Add(ExportFormat.Emlx);
        if (IsCsvSelected) result.Add(ExportFormat.Csv);
        return result;
    }

    /// <summary>
    /// Toggles all formats to SELECTED or UNSELECTED state.
    /// </summary>
    public void ToggleSelectAll()
    {
        // Selects everything unless all seven are already on, in which case it clears them; e.g.
        // with 3 selected, 3 < 7 so all seven become selected.
        bool check = GetSelectedFormats().Count < 7;
        SetAllFormats(check);
    }

    public void SetAllFormats(bool check)
    {
        // Writes the backing fields directly instead of going through the setters, so that seven
        // separate refreshes are avoided. The notifications are raised by hand below so bindings
        // still update.
        _isUpdatingSelection = true;
        try
        {
            _isPdfSelected = check;
            _isPstSelected = check;
            _isMboxSelected = check;
            _isMsgSelected = check;
            _isEmlSelected = check;
            _isEmlxSelected = check;
            _isCsvSelected = check;

            RaisePropertyChanged(nameof(IsPdfSelected));
            RaisePropertyChanged(nameof(IsPstSelected));
            RaisePropertyChanged(nameof(IsMboxSelected));
            RaisePropertyChanged(nameof(IsMsgSelected));
            RaisePropertyChanged(nameof(IsEmlSelected));
            RaisePropertyChanged(nameof(IsEmlxSelected));
            RaisePropertyChanged(nameof(IsCsvSelected));
        }
        finally
        {
            // The finally block resets the guard even if a change handler throws, so later
            // single-format changes still refresh.
            _isUpdatingSelection = false;
        }

        // One refresh after the bulk change recomputes the select-all state and all the derived
        // texts.
        UpdateSelectionState();
    }

    private void OnFormatSelectionChanged()
    {
        // Skipped during SetAllFormats and during the select-all recalculation, so each batch
        // refreshes only once.
        if (_isUpdatingSelection) return;
        UpdateSelectionState();
    }

    private void UpdateSelectionState()
    {
        var count = GetSelectedFormats().Count;
        // The guard is held while assigning IsSelectAllChecked so its setter records the tri-state
        // value without calling SetAllFormats, which would force every format on or off. For
        // example, 3 of 7 selected gives null and leaves the three formats as they are.
        _isUpdatingSelection = true;
        try
        {
            if (count == 7) IsSelectAllChecked = true;
            else if (count == 0) IsSelectAllChecked = false;
            else IsSelectAllChecked = null;
        }
        finally
        {
            _isUpdatingSelection = false;
        }

        RaisePropertyChanged(nameof(SelectedFormatCount));
        RaisePropertyChanged(nameof(SelectedFormatCountDisplay));
        RaisePropertyChanged(nameof(StartExportButtonText));
        RaisePropertyChanged(nameof(FormatTitle));
        RaisePropertyChanged(nameof(FormatDescription));
        RaisePropertyChanged(nameof(ShowPdfOptions));
        RaisePropertyChanged(nameof(ShowFileNamingOptions));

        // Prompts WPF to re-run CanExecute for the commands, since StartExportCommand depends on
        // SelectedFormatCount.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private void SetScope(string? scopeName)
    {
        // Case-insensitive parse, so "currentfolder" becomes CurrentFolder; text that doesn't
        // match a scope name leaves the scope unchanged.
        if (Enum.TryParse<ExportScope>(scopeName, true, out var scope))
        {
            SelectedScope = scope;
        }
    }

    private void BrowseOutputFolder()
    {
        // The picker opens at the current OutputFolder; a null or blank result leaves OutputFolder
        // as it was.
        var selected = ModernFolderPicker.PickFolder(System.IntPtr.Zero, "Select Destination Export Folder", OutputFolder);

        if (!string.IsNullOrWhiteSpace(selected))
        {
            OutputFolder = selected;
        }
    }

    private void CancelExport()
    {
        try
        {
            // Only signals the token. The running StartExportAsync sees it before its next format
            // or through the service, and its finally block clears IsExporting. Any exception from
            // Cancel is swallowed.
            _exportCancellation?.Cancel();
        }
        catch (System.Exception)
        {
        }
        ExportStatusMessage = "Cancelling export...";
    }

    private void OpenOutputFolder()
    {
        try
        {
            // Prefers the primary output file of the last summary and falls back to the
            // destination folder when there is no summary or that file no longer exists.
            string path = SummaryResult?.PrimaryOutputPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                path = OutputFolder;
            }

            // "/select," opens Explorer with the file highlighted, and the path is quoted so
            // spaces survive. If neither a file nor a folder exists at the path, nothing is
            // launched.
            if (File.Exists(path))
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            else if (Directory.Exists(path))
            {
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
        }
        catch (System.Exception ex)
        {
            _dialogs.ShowError("Could not open destination folder in Windows Explorer:\n" + ex.Message, "Open Destination Folder");
        }
    }

    /// <summary>
    /// The checks run in order and each failure shows a dialog and returns before IsExporting is
    /// set. After that, every exit goes through the finally block, which clears IsExporting.
    /// </summary>
    public async Task StartExportAsync()
    {
        var formatsToExport = GetSelectedFormats();
        if (formatsToExport.Count == 0)
        {
            _dialogs.ShowInfo("Please select at least one format to export.", "No Format Selected");
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            _dialogs.ShowError("Please select a destination folder.", "Invalid destination");
            return;
        }

        // Rejects characters that are invalid in any path before creating the folder, so the user
        // gets a specific message instead of a generic I/O error.
        if (OutputFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            _dialogs.ShowError("The destination folder path contains invalid characters.", "Invalid destination");
            return;
        }

        try
        {
            // Creates any missing intermediate folders and does nothing when the folder already
            // exists.
            Directory.CreateDirectory(OutputFolder);
        }
        catch (System.Exception ex)
        {
            _dialogs.ShowError("Could not access or create the destination folder:\n" + ex.Message, "Destination Folder Error");
            return;
        }

        // Sanitize filename
        char[] invalidFileChars = Path.GetInvalidFileNameChars();
        // Removes every file-name-invalid character and trims, e.g. "Q1 report?" becomes "Q1
        // report"; a null base name is treated as empty.
        var cleanName = new string((BaseFileName ?? string.Empty).Where(c => !invalidFileChars.Contains(c)).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
        {
            // This fallback includes the time down to seconds, unlike the constructor default,
            // which has only the date.
            cleanName = (_workspace.CurrentCase?.Reference ?? "PST") + "-Export-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }
        // Written back so the dialog shows the name that will actually be used.
        BaseFileName = cleanName;

        // Clamp and normalize Bates options
        BatesDigits = System.Math.Max(1, System.Math.Min(12, BatesDigits));
        BatesStartNumber = System.Math.Max(0, BatesStartNumber);
        BatesPrefix = BatesPrefix ?? "BATES-";

        IsExporting = true;
        HasSummary = false;
        ExportProgressPercent = 0;
        ExportStatusMessage = $"Gathering messages for {formatsToExport.Count} export format(s)...";

        // Any earlier source is cancelled and disposed before being replaced, so CancelExport
        // always targets this run.
        _exportCancellation?.Cancel();
        _exportCancellation?.Dispose();
        _exportCancellation = new CancellationTokenSource();
        var token = _exportCancellation.Token;

        try
        {
            // 1. Gather messages based on the selected scope
            System.Collections.Generic.IReadOnlyList<Domain.MessageRecord> messages;
            switch (SelectedScope)
            {
                case ExportScope.CurrentFolder:
                    // ToList takes a copy, so later changes to the explorer list don't change the
                    // set being exported.
                    messages = _viewer.ExplorerMessages?.ToList() ?? new System.Collections.Generic.List<Domain.MessageRecord>();
                    break;

                case ExportScope.SelectedMessage:
                    if (_viewer.SelectedMessage == null)
                    {
                        messages = System.Array.Empty<Domain.MessageRecord>();
                    }
                    else
                    {
                        messages = new[] { _viewer.SelectedMessage };
                    }
                    break;

                case ExportScope.AllMessages:
                default:
                    // Task.Run keeps the full mailbox load off the UI thread. The await then
                    // resumes on the captured WPF context, so the property updates below run on
                    // the UI thread.
                    var fetched = await System.Threading.Tasks.Task.Run(() => _workspace.GetAllMessages(null));
                    messages = fetched ?? System.Array.Empty<Domain.MessageRecord>();

                    // Fall back to the loaded ExplorerMessages list when nothing was returned.
                    if (messages.Count == 0)
                    {
                        if (_viewer.ExplorerMessages?.Count > 0)
                        {
                            messages = _viewer.ExplorerMessages.ToList();
                        }
                    }
                    break;
            }

            // The finally block clears IsExporting as well; no summary is produced and HasSummary
            // stays false.
            if (messages.Count == 0)
            {
                _dialogs.ShowInfo("No items were found to export under the selected scope.", "Empty Selection");
                IsExporting = false;
                return;
            }

            // 2. Export each selected format in sequence
            var swTotal = Stopwatch.StartNew();
            var allGeneratedFiles = new System.Collections.Generic.List<string>();
            string? primaryOutput = null;
            var successfulFormats = 0;
            var failedFormats = new System.Collections.Generic.List<string>();

            // Uses the workspace's service when it has one, otherwise a new
            // ComprehensiveExportService instance.
            var exportService = _workspace.ComprehensiveExportService ?? new Infrastructure.Reporting.ComprehensiveExportService();
            // The full attachment list from the viewer, not filtered by scope, goes with every
            // format's request.
            var attachments = _viewer.AllAttachments?.ToList() ?? new System.Collections.Generic.List<Domain.AttachmentRecord>();

            for (int i = 0; i < formatsToExport.Count; i++)
            {
                // Cancellation is checked only before a format starts; a format already in
                // progress stops only through the token passed to the service.
                if (token.IsCancellationRequested) break;
                var fmt = formatsToExport[i];
                var fmtName = fmt.ToString().ToUpperInvariant();

                // Each format gets an equal slice of the bar. With 3 formats and i = 1, the slice
                // starts at 33.33 and spans 33.33, so a service report of 50% maps to 33.33 +
                // 16.67 = 50.
                double sliceStart = ((double)i / formatsToExport.Count) * 100.0;
                double sliceWeight = 100.0 / formatsToExport.Count;

                // Progress<T> captures the synchronization context where it is created (the UI
                // thread here), so these callbacks update bound properties on that thread.
                var progress = new Progress<ExportProgressInfo>(p =>
                {
                    // Math.Min keeps rounding from pushing the value past 100.
                    ExportProgressPercent = (int)Math.Min(100, Math.Round(sliceStart + (p.Percent / 100.0) * sliceWeight));
                    ExportStatusMessage = $"[{i + 1}/{formatsToExport.Count}] {fmtName}: {p.StatusMessage}";
                });

                // A new request is built per format; every format shares the same messages,
                // folder, base name, naming pattern and PDF options.
                var request = new ExportRequest
                {
                    Format = fmt,
                    Scope = SelectedScope,
                    OutputFolder = OutputFolder,
                    BaseFileName = BaseFileName,
                    NamingPattern = NamingPattern,
                    PdfOptions = new ExportPdfOptions
                    {
                        PageSize = PdfPageSize,
                        IsLandscape = IsLandscape,
                        IncludeAttachmentsList = IncludeAttachmentsList,
                        EnableBatesStamping = EnableBatesStamping,
                        BatesPrefix = BatesPrefix,
                        BatesStartNumber = BatesStartNumber,
                        BatesDigits = BatesDigits,
                        IncludeCoverPage = IncludeCoverPage
                    }
                };

                var subResult = await exportService.ExecuteExportAsync(
                    request, messages, attachments,
                    CurrentCase,
                    progress, token);

                if (subResult.Success)
                {
                    successfulFormats++;
                    if (subResult.GeneratedFiles != null)
                        allGeneratedFiles.AddRange(subResult.GeneratedFiles);

                    // The first successful format decides the path used by OpenOutputFolder, with
                    // its output folder used when it reports no primary file.
                    if (primaryOutput == null)
                        primaryOutput = subResult.PrimaryOutputPath ?? subResult.OutputFolder;
                }
                else
                {
                    // Failures don't stop the loop; each is recorded as e.g. "PST: <error>" and
                    // joined into the summary's error text.
                    failedFormats.Add(fmtName + ": " + subResult.ErrorMessage);
                }
            }

            swTotal.Stop();

            // A cancelled run produces no summary: HasSummary stays false from the reset above,
            // and the bar keeps its last value.
            if (token.IsCancellationRequested)
            {
                ExportStatusMessage = $"Export was cancelled. {successfulFormats} of {formatsToExport.Count} format(s) completed.";
                return;
            }

            ExportProgressPercent = 100;
            // The summary counts as successful if at least one format succeeded. TotalExported is
            // the message count once, not multiplied by the number of formats.
            var summaryResult = new ExportSummaryResult
            {
                Success = successfulFormats > 0,
                Format = formatsToExport.Count == 1 ? formatsToExport[0] : ExportFormat.Pdf, // representative
                TotalExported = messages.Count,
                PrimaryOutputPath = primaryOutput ?? OutputFolder,
                OutputFolder = OutputFolder,
                Duration = swTotal.Elapsed,
                GeneratedFiles = allGeneratedFiles
            };

            if (failedFormats.Count > 0)
            {
                summaryResult.ErrorMessage = string.Join("; ", failedFormats);
            }

            SummaryResult = summaryResult;
            HasSummary = true;

            // Three outcomes: all formats succeeded, some did, or none did; only full success
            // refreshes the viewer's audit.
            if (successfulFormats == formatsToExport.Count)
            {
                ExportStatusMessage = formatsToExport.Count == 1
                    ? $"Export completed: {messages.Count:N0} items in {swTotal.Elapsed.TotalSeconds:N1}s"
                    : $"Batch export completed: {formatsToExport.Count} formats ({allGeneratedFiles.Count} files) in {swTotal.Elapsed.TotalSeconds:N1}s";
                _viewer.StatusText = $"{formatsToExport.Count} format(s) export complete ({messages.Count:N0} items).";
                _viewer.RefreshAudit();
            }
            else if (successfulFormats > 0)
            {
                ExportStatusMessage = $"Export completed with warnings: {successfulFormats} of {formatsToExport.Count} formats succeeded.";
                _viewer.StatusText = "Batch export partially completed.";
            }
            else
            {
                ExportStatusMessage = "Export failed: " + summaryResult.ErrorMessage;
            }
        }
        catch (System.OperationCanceledException)
        {
            ExportStatusMessage = "Export was cancelled.";
        }
        catch (System.Exception ex)
        {
            ExportStatusMessage = "Export error: " + ex.Message;
            _dialogs.ShowError(ex.Message, "Export Failed");
        }
        finally
        {
            // Runs on every path after the checks, including the empty-selection and cancelled
            // returns.
            IsExporting = false;
        }
    }

    public void PrintNow()
    {
        try
        {
            // Prints only the message currently selected in the main viewer, independent of the
            // export scope and formats.
            var msg = _viewer.SelectedMessage;
            if (msg == null)
            {
                _dialogs.ShowInfo("Please select a message in the mailbox to print.", "No Message Selected");
                return;
            }

            // Nothing is built or printed unless the print dialog returns true.
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                var doc = BuildPrintDocument(msg);
                // FlowDocument implements IDocumentPaginatorSource; the paginator lays out the
                // document using the page padding set in BuildPrintDocument.
                var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
                dialog.PrintDocument(paginator, $"Email - {msg.Subject ?? "Message"}");

                _viewer.StatusText = "Message sent to printer.";
                ExportStatusMessage = "Email printed successfully.";
            }
        }
        catch (System.Exception ex)
        {
            _dialogs.ShowError("Could not print email: " + ex.Message, "Print Failed");
        }
    }

    private static System.Windows.Documents.FlowDocument BuildPrintDocument(Domain.MessageRecord msg)
    {
        // An infinite ColumnWidth forces a single column, because otherwise a FlowDocument splits
        // text into several columns on wide pages.
        var doc = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 12,
            PagePadding = new System.Windows.Thickness(48),
            ColumnWidth = double.PositiveInfinity
        };

        var titlePara = new System.Windows.Documents.Paragraph(
            new System.Windows.Documents.Bold(new System.Windows.Documents.Run(msg.Subject ?? "(No Subject)")))
        {
            FontSize = 16,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        doc.Blocks.Add(titlePara);

        var metaSection = new System.Windows.Documents.Section();
        var metaPara = new System.Windows.Documents.Paragraph();
        metaPara.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("From: ")));
        // No null checks here: string concatenation turns a null name or address into empty text,
        // e.g. a null name prints as " <address>".
        metaPara.Inlines.Add(new System.Windows.Documents.Run(msg.FromName + " <" + msg.FromAddress + ">\n"));
        metaPara.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("To: ")));
        metaPara.Inlines.Add(new System.Windows.Documents.Run(msg.ToLine + "\n"));

        // The Cc line appears only when it has visible text; the To line is always printed.
        if (!string.IsNullOrWhiteSpace(msg.CcLine))
        {
            metaPara.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("Cc: ")));
            metaPara.Inlines.Add(new System.Windows.Documents.Run(msg.CcLine + "\n"));
        }

        metaPara.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("Date: ")));
        metaPara.Inlines.Add(new System.Windows.Documents.Run(msg.DateDisplay + "\n"));

        // The attachment line shows the message's AttachmentCount only when HasAttachments is
        // true.
        if (msg.HasAttachments)
        {
            metaPara.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("Attachments: ")));
            metaPara.Inlines.Add(new System.Windows.Documents.Run($"{msg.AttachmentCount} attachment(s)\n"));
        }

        metaSection.Blocks.Add(metaPara);
        doc.Blocks.Add(metaSection);

        doc.Blocks.Add(new System.Windows.Documents.BlockUIContainer(
            new System.Windows.Controls.Separator { Margin = new System.Windows.Thickness(0, 8, 0, 16) }));

        // A body file that exists overrides the inline text, and a failed read falls back silently
        // to BodyText; a null body prints as empty.
        string bodyText = msg.BodyText;
        if (!string.IsNullOrWhiteSpace(msg.BodyTextPath) && System.IO.File.Exists(msg.BodyTextPath))
        {
            try
            {
                bodyText = System.IO.File.ReadAllText(msg.BodyTextPath);
            }
            catch { }
        }

        var bodyPara = new System.Windows.Documents.Paragraph(
            new System.Windows.Documents.Run(bodyText ?? string.Empty))
        {
            LineHeight = 18
        };
        doc.Blocks.Add(bodyPara);

        return doc;
    }
}
