/*
 * Runs a dialog that exports mailbox messages to PDF and prints a single message. The constructor
 * picks a default destination folder and base file name from the current case and wires up the
 * commands. The view binds to the scope and PDF option properties. StartExportAsync checks them,
 * gathers messages for the chosen scope, passes them through the viewer's free conversion limit,
 * and hands a request to the export service with a progress reporter and a cancellation token.
 * IsExporting controls whether the start and cancel commands can run, and _exportCancellation is
 * shared between StartExportAsync and CancelExport. PrintNow builds a FlowDocument for the
 * viewer's selected message and sends it to a print dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Mvvm;
using PstViewer.Services;
using Microsoft.Win32;

namespace PstViewer.ViewModels
{
    public sealed class ExportDialogViewModel : ViewModelBase
    {
        private readonly MainViewModel _viewer;
        private readonly CaseWorkspaceService _workspace;
        private readonly IDialogService _dialogs;
        /// <summary>
        /// Stays null until the first export. Each StartExportAsync run replaces it, and
        /// CancelExport signals whichever source is current.
        /// </summary>
        private CancellationTokenSource? _exportCancellation;

        // Scope
        private ExportScope _selectedScope;

        // Format toggle switches
        private bool _isPdfSelected = true;

        // PDF Options
        private string _outputFolder;
        private string _baseFileName;
        private string _pdfPageSize = "A4";
        private bool _isLandscape;
        private bool _includeAttachmentsList;
        private bool _enableBatesStamping;
        private string _batesPrefix = "BATES-";
        private long _batesStartNumber = 1;
        /// <summary>
        /// StartExportAsync clamps these Bates values before building the request: digits to 1..12
        /// and the start number to zero or more.
        /// </summary>
        private int _batesDigits = 6;
        private bool _includeCoverPage;

        // State and Progress
        private bool _isExporting;
        private int _exportProgressPercent;
        /// <summary>
        /// Shown until the first export or print changes it.
        /// </summary>
        private string _exportStatusMessage = "Ready to export";
        private bool _hasSummary;
        private ExportSummaryResult? _summaryResult;

        public ExportDialogViewModel(MainViewModel viewer, CaseWorkspaceService workspace, IDialogService dialogs)
        {
            _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

            // Null when no case is open, which sends the default folder to the user's Documents
            // folder.
            var caseRoot = _workspace.CurrentCase?.RootPath;
            var baseFolder = !string.IsNullOrWhiteSpace(caseRoot)
                ? caseRoot
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            OutputFolder = ExportPaths.BindExportFolder(baseFolder);
            // With no open case this gives "PST-Export-" followed by an eight-digit year-month-day
            // stamp.
            BaseFileName = (_workspace.CurrentCase?.Reference ?? "PST") + "-Export-" + DateTime.Now.ToString("yyyyMMdd");

            // Commands
            SelectScopeCommand = new RelayCommand(p => SetScope(p?.ToString()));
            BrowseOutputFolderCommand = new RelayCommand(_ => BrowseOutputFolder());
            // Start is enabled only when no export is running and PDF is selected. Both conditions
            // are requeried through CommandManager.InvalidateRequerySuggested.
            StartExportCommand = new AsyncRelayCommand(_ => StartExportAsync(), _ => !IsExporting && IsPdfSelected);
            PrintNowCommand = new RelayCommand(_ => PrintNow());
            CancelExportCommand = new RelayCommand(_ => CancelExport(), _ => IsExporting);
            OpenOutputFolderCommand = new RelayCommand(_ => OpenOutputFolder());
        }

        // --- Properties ---

        public MainViewModel Viewer => _viewer;
        public CaseRecord? CurrentCase => _workspace.CurrentCase;

        public bool IsPdfSelected
        {
            get => _isPdfSelected;
            set
            {
                // SetProperty reports whether the value changed. The computed properties below
                // have no backing fields, so their change notifications must be raised here by
                // hand.
                if (SetProperty(ref _isPdfSelected, value))
                {
                    RaisePropertyChanged(nameof(SelectedFormatCount));
                    RaisePropertyChanged(nameof(SelectedFormatCountDisplay));
                    RaisePropertyChanged(nameof(ShowPdfOptions));
                    RaisePropertyChanged(nameof(FormatTitle));
                    RaisePropertyChanged(nameof(FormatDescription));
                    // Makes WPF re-evaluate StartExportCommand's can-execute, which depends on
                    // this flag.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Is 1 or 0, because PDF is the only selectable format.
        /// </summary>
        public int SelectedFormatCount => IsPdfSelected ? 1 : 0;

        public string SelectedFormatCountDisplay => IsPdfSelected ? "(PDF selected)" : "(None selected)";

        public string StartExportButtonText => "Export to PDF";

        public bool ShowPdfOptions => IsPdfSelected;

        public string FormatTitle => IsPdfSelected
            ? "Export to PDF with Advanced Settings"
            : "No Format Selected";

        public string FormatDescription => IsPdfSelected
            ? "Produce forensic, paginated PDF documents with optional Bates stamping, customizable page size/orientation, and attachment listings."
            : "Select PDF format on the left to export messages.";

        public string SummarySubtitle => "(PDF)";

        public ExportScope SelectedScope
        {
            get => _selectedScope;
            set
            {
                // The three scope flags and the item count text are all derived from the scope, so
                // the view is told each one changed.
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

        /// <summary>
        /// Computed fresh on every read from the viewer's current lists. It follows the same scope
        /// rules that StartExportAsync uses to gather messages.
        /// </summary>
        public string TargetItemCountText
        {
            get
            {
                int count;
                switch (SelectedScope)
                {
                    case ExportScope.CurrentFolder:
                        count = _viewer.ExplorerMessages.Count;
                        var folderName = _viewer.SelectedFolder?.Name ?? "Selected Folder";
                        return string.Format("{0:N0} item(s) in folder '{1}'", count, folderName);
                    case ExportScope.SelectedMessage:
                        var messages = _viewer.ExplorerMessages;
                        // Checked messages take precedence over the single highlighted message.
                        // For example, with three checked the text is "3 selected message(s)".
                        var selectedCount = messages?.Count(m => m.IsSelected) ?? 0;
                        if (selectedCount > 0)
                        {
                            return string.Format("{0:N0} selected message(s)", selectedCount);
                        }
                        return _viewer.SelectedMessage != null ? "1 selected message" : "0 selected messages";
                    default:
                        // Uses the mailbox statistics when they report a positive count. Otherwise
                        // it uses the loaded explorer list: a statistics count of 0 with 250
                        // loaded messages reads "250 item(s) across entire mailbox".
                        count = _viewer.Statistics.MessageCount > 0
                            ? _viewer.Statistics.MessageCount
                            : _viewer.ExplorerMessages.Count;
                        return string.Format("{0:N0} item(s) across entire mailbox", count);
                }
            }
        }

        // PDF options properties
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

        // Destination properties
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

        // State & Progress
        public bool IsExporting
        {
            get => _isExporting;
            // Only this view model changes the export state. The view just observes it.
            private set => SetProperty(ref _isExporting, value);
        }

        public int ExportProgressPercent
        {
            get => _exportProgressPercent;
            // Written by the progress reporter during an export and reset to 0 at the start of
            // each run.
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

        // --- Commands ---
        public ICommand SelectScopeCommand { get; }
        public ICommand BrowseOutputFolderCommand { get; }
        public ICommand StartExportCommand { get; }
        public ICommand PrintNowCommand { get; }
        public ICommand CancelExportCommand { get; }
        public ICommand OpenOutputFolderCommand { get; }

        // --- Implementations ---

        public List<ExportFormat> GetSelectedFormats()
        {
            var formats = new List<ExportFormat>();
            if (IsPdfSelected) formats.Add(ExportFormat.Pdf);
            return formats;
        }

        private void SetScope(string? scopeName)
        {
            // A null or unrecognised name fails to parse and leaves the current scope unchanged.
            if (Enum.TryParse<ExportScope>(scopeName, true, out var scope))
            {
                SelectedScope = scope;
            }
        }

        private void BrowseOutputFolder()
        {
            // Opens with the current OutputFolder as the starting location and no owner window
            // handle.
            var folder = ModernFolderPicker.PickFolder(IntPtr.Zero, "Select Destination Export Folder", OutputFolder);
            // A blank result leaves the destination unchanged.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                OutputFolder = ExportPaths.BindExportFolder(folder);
            }
        }

        private void CancelExport()
        {
            try
            {
                // Does nothing when no export has started. Any exception from Cancel is swallowed
                // so the status message below is still shown.
                _exportCancellation?.Cancel();
            }
            catch (Exception) { }
            // Set straight away. StartExportAsync replaces it once the running export sees the
            // cancellation.
            ExportStatusMessage = "Cancelling export...";
        }

        private void OpenOutputFolder()
        {
            try
            {
                // Prefers the generated file from the last summary. If there is none, or it no
                // longer exists, it falls back to the destination folder.
                var target = SummaryResult?.PrimaryOutputPath;
                if (string.IsNullOrWhiteSpace(target) || !File.Exists(target))
                {
                    target = OutputFolder;
                }

                if (File.Exists(target))
                {
                    // The /select, switch opens Explorer with the file highlighted. The quotes
                    // keep paths with spaces intact.
                    Process.Start("explorer.exe", $"/select,\"{target}\"");
                }
                else if (Directory.Exists(target))
                {
                    // When neither a file nor a folder exists at the target, nothing is opened and
                    // no error is shown.
                    Process.Start("explorer.exe", $"\"{target}\"");
                }
            }
            catch (Exception ex)
            {
                // Failures starting Explorer are reported in a dialog instead of being thrown to
                // the command.
                _dialogs.ShowError("Could not open destination folder in Windows Explorer:\n" + ex.Message, "Open Destination Folder");
            }
        }

        public async Task StartExportAsync()
        {
            // Repeats the command's PDF condition because this method is public and can be called
            // directly.
            if (!IsPdfSelected)
            {
                _dialogs.ShowInfo("Please select PDF format to export.", "No Format Selected");
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                _dialogs.ShowError("Please select a destination folder.", "Invalid destination");
                return;
            }

            // The folder is rebound before validation so that the checks below and the request use
            // the final path.
            OutputFolder = ExportPaths.BindExportFolder(OutputFolder);

            if (OutputFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                _dialogs.ShowError("The destination folder path contains invalid characters.", "Invalid destination");
                return;
            }

            try
            {
                // Creates any missing parent folders and succeeds when the folder already exists.
                // Access or path errors end the export before any state is changed.
                Directory.CreateDirectory(OutputFolder);
            }
            catch (Exception ex)
            {
                _dialogs.ShowError("Could not access or create the destination folder:\n" + ex.Message, "Destination Folder Error");
                return;
            }

            var invalidFileChars = Path.GetInvalidFileNameChars();
            // Removes invalid file name characters and then trims. For example, "Case: 12/A"
            // becomes "Case 12A".
            var safeBase = new string((BaseFileName ?? string.Empty).Where(c => !invalidFileChars.Contains(c)).ToArray())
                .Trim();
            if (string.IsNullOrWhiteSpace(safeBase))
            {
                // If nothing usable remains, it falls back to the constructor's pattern plus a
                // time down to the second.
                safeBase = (_workspace.CurrentCase?.Reference ?? "PST") + "-Export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            }

            // Written back so the dialog shows the name that is actually used.
            BaseFileName = safeBase;
            // For example, 0 becomes 1, 20 becomes 12, and 8 is unchanged.
            BatesDigits = Math.Max(1, Math.Min(12, BatesDigits));
            BatesStartNumber = Math.Max(0, BatesStartNumber);
            // A null prefix is restored to the default. An empty prefix is kept as it is.
            BatesPrefix = BatesPrefix ?? "BATES-";

            IsExporting = true;
            // Hides the previous run's summary while the new export is in progress.
            HasSummary = false;
            ExportProgressPercent = 0;
            ExportStatusMessage = "Gathering messages for PDF export...";

            // Signals and disposes any earlier source before creating a fresh one, so this run
            // gets a token that has not been cancelled.
            _exportCancellation?.Cancel();
            _exportCancellation?.Dispose();
            _exportCancellation = new CancellationTokenSource();
            var token = _exportCancellation.Token;

            try
            {
                // 1. Gather target messages based on scope
                IReadOnlyList<MessageRecord> messages;
                switch (SelectedScope)
                {
                    case ExportScope.CurrentFolder:
                        // ToList takes a snapshot, so changes to the bound collection during the
                        // export don't affect what is exported.
                        messages = _viewer.ExplorerMessages?.ToList() ?? new List<MessageRecord>();
                        break;
                    case ExportScope.SelectedMessage:
                        // Same order as TargetItemCountText: checked messages first, then the
                        // single selected message, otherwise an empty array.
                        var checkedMessages = _viewer.ExplorerMessages?.Where(m => m.IsSelected).ToList();
                        if (checkedMessages != null && checkedMessages.Count > 0)
                        {
                            messages = checkedMessages;
                        }
                        else
                        {
                            messages = _viewer.SelectedMessage != null 
                                ? new[] { _viewer.SelectedMessage } 
                                : Array.Empty<MessageRecord>();
                        }
                        break;
                    default:
                        // Loads the whole mailbox on a thread-pool thread so the UI stays
                        // responsive. A null result becomes empty, and an empty result falls back
                        // to the loaded explorer list.
                        messages = await Task.Run(() => _workspace.GetAllMessages()) ?? Array.Empty<MessageRecord>();
                        if (messages.Count == 0)
                        {
                            if (_viewer.ExplorerMessages?.Count > 0)
                            {
                                messages = _viewer.ExplorerMessages.ToList();
                            }
                        }
                        break;
                }

                // Captured before the limit is applied, to tell "nothing in scope" apart from "the
                // limit removed everything".
                var originalCount = messages.Count;

                // 2. Apply Free Conversion limit
                messages = _viewer.ApplyFreeConversionLimit(messages);

                if (messages.Count == 0)
                {
                    // The dialog appears only when the scope was empty. If the limit removed every
                    // message, the method returns without a dialog here.
                    if (originalCount == 0)
                    {
                        _dialogs.ShowInfo("No items were found to export under the selected scope.", "Empty Selection");
                    }
                    // The finally block also clears this flag and requeries the commands after the
                    // return.
                    IsExporting = false;
                    return;
                }

                var swTotal = Stopwatch.StartNew();
                // Uses the workspace's export service when it has one, otherwise a new instance.
                var exportService = _workspace.ComprehensiveExportService ?? new PstViewer.Infrastructure.Reporting.ComprehensiveExportService();

                // Fetch all attachments
                var attachments = _viewer.AllAttachments?.ToList() ?? new List<AttachmentRecord>();

                // A Progress created on the UI thread captures that thread's synchronisation
                // context, so these property updates run back on the UI thread.
                var progressReporter = new Progress<ExportProgressInfo>(p =>
                {
                    ExportProgressPercent = p.Percent;
                    ExportStatusMessage = "PDF: " + p.StatusMessage;
                });

                // Snapshots the current, already clamped option values into the request. Changing
                // them in the dialog afterwards does not affect this run.
                var request = new ExportRequest
                {
                    Format = ExportFormat.Pdf,
                    Scope = SelectedScope,
                    OutputFolder = OutputFolder,
                    BaseFileName = BaseFileName,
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

                // Cancellation may show up as an OperationCanceledException, which is caught
                // below, or as a normal return checked just after.
                var result = await exportService.ExecuteExportAsync(
                    request,
                    messages,
                    attachments,
                    CurrentCase,
                    progressReporter,
                    token);

                swTotal.Stop();

                if (result.Success)
                {
                    // Successful conversions are recorded before the cancellation check, so they
                    // are counted even if cancel was requested late.
                    _viewer.RecordFreeConvertedMessages(messages);
                }

                // A cancelled run that returned normally shows no summary and leaves the progress
                // value as it was.
                if (token.IsCancellationRequested)
                {
                    ExportStatusMessage = "Export was cancelled.";
                    return;
                }

                ExportProgressPercent = 100;

                // TotalExported is the number of messages left after the limit. The primary path
                // falls back to the folder so OpenOutputFolder always has a target.
                var summary = new ExportSummaryResult
                {
                    Success = result.Success,
                    Format = ExportFormat.Pdf,
                    TotalExported = messages.Count,
                    PrimaryOutputPath = result.PrimaryOutputPath ?? OutputFolder,
                    OutputFolder = OutputFolder,
                    Duration = swTotal.Elapsed,
                    GeneratedFiles = result.GeneratedFiles,
                    Sha256 = result.Sha256
                };
                if (!result.Success)
                {
                    summary.ErrorMessage = result.ErrorMessage;
                }

                SummaryResult = summary;
                HasSummary = true;

                if (result.Success)
                {
                    ExportStatusMessage = string.Format("Export completed: {0:N0} items in {1:N1}s", messages.Count, swTotal.Elapsed.TotalSeconds);
                    _viewer.StatusText = string.Format("PDF export complete ({0:N0} items).", messages.Count);
                    // The audit view is refreshed only after a successful export.
                    _viewer.RefreshAudit();
                }
                else
                {
                    ExportStatusMessage = "Export failed: " + summary.ErrorMessage;
                }
            }
            catch (OperationCanceledException)
            {
                ExportStatusMessage = "Export was cancelled.";
            }
            catch (Exception ex)
            {
                ExportStatusMessage = "Export error: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the early return above. It clears the busy flag
                // and re-enables Start and disables Cancel.
                IsExporting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public void PrintNow()
        {
            try
            {
                var msg = _viewer.SelectedMessage;
                if (msg == null)
                {
                    _dialogs.ShowInfo("Please select a message in the mailbox to print.", "No Message Selected");
                    return;
                }

                // Check Free Tier permission
                if (!_viewer.CheckFreePrintPermitted(msg))
                {
                    return;
                }

                var dlg = new PrintDialog();
                // ShowDialog returns a nullable bool, and only an explicit true goes on to print.
                if (dlg.ShowDialog() == true)
                {
                    // Picks only this message's attachments. The result is null when the viewer
                    // has no attachment list.
                    var messageAttachments = _viewer.AllAttachments?.Where(a => a.MessageId == msg.Id).ToList();
                    var doc = BuildPrintDocument(msg, messageAttachments);
                    // FlowDocument implements IDocumentPaginatorSource, which provides the
                    // paginator PrintDocument needs.
                    var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
                    dlg.PrintDocument(paginator, "Email - " + (msg.Subject ?? "Message"));
                    
                    // Recorded only after PrintDocument returns without throwing. Any exception
                    // skips this and shows the error dialog.
                    _viewer.RecordFreePrintedMessage(msg);
                    _viewer.StatusText = "Message sent to printer.";
                    ExportStatusMessage = "Email printed successfully.";
                }
            }
            catch (Exception ex)
            {
                _dialogs.ShowError("Could not print email: " + ex.Message, "Print Failed");
            }
        }

        /// <summary>
        /// Builds a printable document with a bold subject title, a block of header lines, a
        /// horizontal rule and the plain-text body.
        /// </summary>
        private static FlowDocument BuildPrintDocument(MessageRecord msg, IReadOnlyList<AttachmentRecord>? attachments)
        {
            var doc = new FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                PagePadding = new Thickness(48),
                ColumnWidth = double.PositiveInfinity
            };

            var titlePara = new Paragraph(new Bold(new Run(msg.Subject ?? "(No Subject)")))
            {
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 12)
            };
            doc.Blocks.Add(titlePara);

            var section = new Section();
            var headerPara = new Paragraph();
            headerPara.Inlines.Add(new Bold(new Run("From: ")));
            headerPara.Inlines.Add(new Run($"{msg.FromName} <{msg.FromAddress}>\n"));

            headerPara.Inlines.Add(new Bold(new Run("To: ")));
            headerPara.Inlines.Add(new Run($"{msg.ToLine}\n"));

            // The Cc line is added only when it has visible text. The From, To and Date lines are
            // always printed.
            if (!string.IsNullOrWhiteSpace(msg.CcLine))
            {
                headerPara.Inlines.Add(new Bold(new Run("Cc: ")));
                headerPara.Inlines.Add(new Run($"{msg.CcLine}\n"));
            }

            headerPara.Inlines.Add(new Bold(new Run("Date: ")));
            headerPara.Inlines.Add(new Run($"{msg.DateDisplay}\n"));

            // The count shown comes from the message itself and may not match the number of
            // attachment lines listed below. A null list prints the count with no lines.
            if (msg.HasAttachments)
            {
                headerPara.Inlines.Add(new Bold(new Run("Attachments: ")));
                headerPara.Inlines.Add(new Run($"{msg.AttachmentCount} attachment(s)\n"));
                foreach (var att in attachments ?? Array.Empty<AttachmentRecord>())
                {
                    headerPara.Inlines.Add(new Run($"  • {att.FileName} ({att.SizeDisplay})\n"));
                }
            }

            section.Blocks.Add(headerPara);
            doc.Blocks.Add(section);

            // A Separator hosted in a BlockUIContainer draws a rule between the headers and the
            // body.
            doc.Blocks.Add(new BlockUIContainer(new Separator { Margin = new Thickness(0, 8, 0, 16) }));

            var bodyText = msg.BodyText;
            // The body file is preferred when it exists. Any read failure is swallowed and the
            // stored BodyText is used instead.
            if (!string.IsNullOrWhiteSpace(msg.BodyTextPath) && File.Exists(msg.BodyTextPath))
            {
                try
                {
                    bodyText = File.ReadAllText(msg.BodyTextPath);
                }
                catch { }
            }

            // A null body prints as an empty paragraph. The fixed line height keeps body lines
            // evenly spaced.
            var bodyPara = new Paragraph(new Run(bodyText ?? string.Empty))
            {
                LineHeight = 18
            };
            doc.Blocks.Add(bodyPara);

            return doc;
        }
    }
}
