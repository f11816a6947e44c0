/*
 * Runs the two workflows of an advanced-search window: filtered message searches over the case
 * workspace, and drive scans that find PST/OST files. A search packs the criteria properties into
 * a SearchCriteria, runs the workspace query on the thread pool, and narrows the rows in memory by
 * the checked fields and the security filter. It then fills SearchResults after the await. A drive
 * scan builds a list of root folders and hands it to a drive scan service, which reports progress
 * back, then fills DiscoveredFiles. Each run replaces its own CancellationTokenSource after
 * cancelling the previous one, and selection properties gate the result and file commands through
 * their CanExecute predicates.
 */
using Microsoft.Win32;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Mvvm;
using PstViewer.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PstViewer.ViewModels
{
    /// <summary>
    /// ViewModel for the advanced, granular email search window.
    /// Supports criteria configuration, search queries, and quick drive scanning for PST/OST files.
    /// </summary>
    public sealed class AdvancedSearchViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the selected folder for folder-scoped searches and receives SelectedMessage
        /// when a result is navigated to; it is also handed to the export dialog's view model.
        /// </summary>
        private readonly MainViewModel _viewer;
        private readonly CaseWorkspaceService _workspace;
        private readonly IDialogService _dialogs;
        /// <summary>
        /// Optional callbacks; when null, navigating or opening a discovered file performs only its
        /// own local steps.
        /// </summary>
        private readonly Action<MessageRecord> _onNavigateToMessage;
        private readonly Action<string> _onOpenPstDirectly;

        /// <summary>
        /// Replaced at the start of each search, after the previous search's source is cancelled.
        /// </summary>
        private CancellationTokenSource _searchCancellation;
        /// <summary>
        /// Cancelled by CancelDriveScan or by the next scan, which also disposes it before creating
        /// a new one.
        /// </summary>
        private CancellationTokenSource _driveScanCancellation;

        private int _selectedTabIndex;
        private string _keywordText;
        /// <summary>
        /// These initial values match the ones ResetCriteria restores: all main fields checked,
        /// headers unchecked.
        /// </summary>
        private bool _searchSubject = true;
        private bool _searchFrom = true;
        private bool _searchTo = true;
        private bool _searchBody = true;
        private bool _searchAttachments = true;
        private bool _searchHeaders;
        /// <summary>
        /// "All" is a sentinel for no category filter and is mapped to null when the criteria are
        /// built.
        /// </summary>
        private string _selectedCategory = "All";
        private DateTime? _dateFrom;
        private DateTime? _dateTo;
        /// <summary>
        /// Compared against exact strings ("With attachments", "Without attachments"), so any other
        /// value means no attachment filter.
        /// </summary>
        private string _selectedAttachmentFilter = "All";
        /// <summary>
        /// Compared against exact strings in the post-filter; "All" skips that filter entirely.
        /// </summary>
        private string _selectedSecurityFilter = "All";
        private bool _searchAllFolders = true;
        private bool _isSearching;
        private string _searchStatusText = "Enter search parameters and click 'Run Search'.";

        /// <summary>
        /// Must match the first entry added to AvailableDrives and the check in
        /// ExecuteDriveScanAsync, which expands it into the fixed and removable drives.
        /// </summary>
        private string _selectedDrive = "All Drives";
        private bool _includeOstFiles = true;
        private bool _isScanningDrives;
        private string _driveScanStatusText = "Select a drive or all drives and click 'Scan Drives'.";
        private int _directoriesScanned;
        private DiscoveredPstFile _selectedDiscoveredFile;

        /// <summary>
        /// Filled only after the background query completes, so bindings never see a partly
        /// filtered list.
        /// </summary>
        public ObservableCollection<MessageRecord> SearchResults { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<string> AvailableDrives { get; } = new ObservableCollection<string>();
        public ObservableCollection<DiscoveredPstFile> DiscoveredFiles { get; } = new ObservableCollection<DiscoveredPstFile>();

        /// <summary>
        /// The first three arguments are required and throw ArgumentNullException when null; the
        /// two callbacks may be omitted.
        /// </summary>
        public AdvancedSearchViewModel(
            MainViewModel viewer,
            CaseWorkspaceService workspace,
            IDialogService dialogs,
            Action<MessageRecord> onNavigateToMessage = null,
            Action<string> onOpenPstDirectly = null)
        {
            _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _onNavigateToMessage = onNavigateToMessage;
            _onOpenPstDirectly = onOpenPstDirectly;

            // Initialize available drives
            AvailableDrives.Add("All Drives");
            // The drive list is a snapshot taken at construction and includes every ready drive
            // regardless of type, whereas an "All Drives" scan narrows to fixed and removable
            // drives.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                AvailableDrives.Add(drive.Name);
            }

            // The CanExecute predicate returns false while IsSearching is true.
            RunAdvancedSearchCommand = new AsyncRelayCommand(_ => ExecuteAdvancedSearchAsync(), _ => !IsSearching);
            ResetSearchCriteriaCommand = new RelayCommand(_ => ResetCriteria());
            NavigateToResultCommand = new RelayCommand(_ => NavigateToResult(), _ => SelectedSearchResult != null);
            ExportResultsCommand = new RelayCommand(_ => ExportResults());

            StartDriveScanCommand = new AsyncRelayCommand(_ => ExecuteDriveScanAsync(), _ => !IsScanningDrives);
            CancelDriveScanCommand = new RelayCommand(_ => CancelDriveScan(), _ => IsScanningDrives);
            OpenDiscoveredPstCommand = new RelayCommand(_ => OpenDiscoveredPst(), _ => SelectedDiscoveredFile != null);
            AddDiscoveredToQueueCommand = new RelayCommand(_ => AddDiscoveredToQueue(), _ => SelectedDiscoveredFile != null);
            OpenFileLocationCommand = new RelayCommand(_ => OpenFileLocation(), _ => SelectedDiscoveredFile != null);
            // The command parameter is turned into a string; a null parameter falls into the
            // default case and clears both dates.
            SetDatePresetCommand = new RelayCommand(p => SetDatePreset(p?.ToString()));
        }

        public MainViewModel Viewer => _viewer;

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }

        // ====================================================================
        // Search Criteria
        // ====================================================================
        public string KeywordText
        {
            get => _keywordText;
            set => SetProperty(ref _keywordText, value);
        }

        public bool SearchSubject
        {
            get => _searchSubject;
            set => SetProperty(ref _searchSubject, value);
        }

        public bool SearchFrom
        {
            get => _searchFrom;
            set => SetProperty(ref _searchFrom, value);
        }

        public bool SearchTo
        {
            get => _searchTo;
            set => SetProperty(ref _searchTo, value);
        }

        public bool SearchBody
        {
            get => _searchBody;
            set => SetProperty(ref _searchBody, value);
        }

        public bool SearchAttachments
        {
            get => _searchAttachments;
            set => SetProperty(ref _searchAttachments, value);
        }

        public bool SearchHeaders
        {
            get => _searchHeaders;
            set => SetProperty(ref _searchHeaders, value);
        }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set => SetProperty(ref _selectedCategory, value);
        }

        public DateTime? DateFrom
        {
            get => _dateFrom;
            set => SetProperty(ref _dateFrom, value);
        }

        public DateTime? DateTo
        {
            get => _dateTo;
            set => SetProperty(ref _dateTo, value);
        }

        public string SelectedAttachmentFilter
        {
            get => _selectedAttachmentFilter;
            set => SetProperty(ref _selectedAttachmentFilter, value);
        }

        public string SelectedSecurityFilter
        {
            get => _selectedSecurityFilter;
            set => SetProperty(ref _selectedSecurityFilter, value);
        }

        public bool SearchAllFolders
        {
            get => _searchAllFolders;
            set => SetProperty(ref _searchAllFolders, value);
        }

        /// <summary>
        /// Set only by ExecuteAdvancedSearchAsync; it gates RunAdvancedSearchCommand.
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            private set => SetProperty(ref _isSearching, value);
        }

        public string SearchStatusText
        {
            get => _searchStatusText;
            private set => SetProperty(ref _searchStatusText, value);
        }

        /// <summary>
        /// A null selection disables NavigateToResultCommand.
        /// </summary>
        public MessageRecord SelectedSearchResult
        {
            get => _selectedSearchResult;
            set => SetProperty(ref _selectedSearchResult, value);
        }
        private MessageRecord _selectedSearchResult;

        // ====================================================================
        // Drive Scan
        // ====================================================================
        public string SelectedDrive
        {
            get => _selectedDrive;
            set => SetProperty(ref _selectedDrive, value);
        }

        public bool IncludeOstFiles
        {
            get => _includeOstFiles;
            set => SetProperty(ref _includeOstFiles, value);
        }

        public bool IsScanningDrives
        {
            get => _isScanningDrives;
            private set => SetProperty(ref _isScanningDrives, value);
        }

        public string DriveScanStatusText
        {
            get => _driveScanStatusText;
            private set => SetProperty(ref _driveScanStatusText, value);
        }

        /// <summary>
        /// Updated from the scan's progress callback and used in the final summary.
        /// </summary>
        public int DirectoriesScanned
        {
            get => _directoriesScanned;
            private set => SetProperty(ref _directoriesScanned, value);
        }

        /// <summary>
        /// A null selection disables the open, queue and open-location commands.
        /// </summary>
        public DiscoveredPstFile SelectedDiscoveredFile
        {
            get => _selectedDiscoveredFile;
            set => SetProperty(ref _selectedDiscoveredFile, value);
        }

        // ====================================================================
        // Commands
        // ====================================================================
        public ICommand RunAdvancedSearchCommand { get; }
        public ICommand ResetSearchCriteriaCommand { get; }
        public ICommand NavigateToResultCommand { get; }
        public ICommand ExportResultsCommand { get; }
        public ICommand SetDatePresetCommand { get; }
        public ICommand StartDriveScanCommand { get; }
        public ICommand CancelDriveScanCommand { get; }
        public ICommand OpenDiscoveredPstCommand { get; }
        public ICommand AddDiscoveredToQueueCommand { get; }
        public ICommand OpenFileLocationCommand { get; }

        /// <summary>
        /// Sets the date range from a preset name. For example, at 14:30 "week" gives midnight
        /// seven days earlier through 14:30 now, and "year" gives midnight on January 1 of the
        /// current year through now. Unknown or null presets clear both bounds.
        /// </summary>
        private void SetDatePreset(string preset)
        {
            var now = DateTime.Now;
            // Lower-casing lets "Today" or "WEEK" match the cases.
            switch (preset?.ToLowerInvariant())
            {
                case "today":
                    DateFrom = now.Date;
                    // Subtracting one tick from the next midnight gives 23:59:59.9999999, an
                    // inclusive upper bound that stays within today.
                    DateTo = now.Date.AddDays(1).AddTicks(-1);
                    break;
                case "week":
                    DateFrom = now.Date.AddDays(-7);
                    DateTo = now;
                    break;
                case "month":
                    DateFrom = now.Date.AddMonths(-1);
                    DateTo = now;
                    break;
                case "year":
                    DateFrom = new DateTime(now.Year, 1, 1);
                    DateTo = now;
                    break;
                case "all":
                default:
                    DateFrom = null;
                    DateTo = null;
                    break;
            }
        }

        /// <summary>
        /// Restores the initial field values and clears previous results; the drive-scan state and
        /// SelectedSearchResult are left untouched.
        /// </summary>
        private void ResetCriteria()
        {
            KeywordText = null;
            SearchSubject = true;
            SearchFrom = true;
            SearchTo = true;
            SearchBody = true;
            SearchAttachments = true;
            SearchHeaders = false;
            SelectedCategory = "All";
            DateFrom = null;
            DateTo = null;
            SelectedAttachmentFilter = "All";
            SelectedSecurityFilter = "All";
            SearchAllFolders = true;
            SearchResults.Clear();
            SearchStatusText = "Criteria reset.";
        }

        /// <summary>
        /// Sets IsSearching, cancels any earlier search, queries on the thread pool, filters in
        /// memory, then copies the rows into SearchResults. Cancellation and errors are reported
        /// through SearchStatusText, and IsSearching is reset in the finally block.
        /// </summary>
        public async Task ExecuteAdvancedSearchAsync()
        {
            IsSearching = true;
            SearchStatusText = "Searching database...";
            SearchResults.Clear();

            // Cancelling first lets an earlier run still awaiting its query see its token
            // cancelled and return without touching the results.
            _searchCancellation?.Cancel();
            _searchCancellation = new CancellationTokenSource();
            var token = _searchCancellation.Token;

            try
            {
                // When SearchAllFolders is off but no folder is selected, FolderKey ends up null,
                // so the query is not limited to a folder. Local dates are converted to UTC; a
                // date of Unspecified kind is treated as local by ToUniversalTime.
                var criteria = new SearchCriteria
                {
                    Text = KeywordText,
                    Category = SelectedCategory == "All" ? null : SelectedCategory,
                    FolderKey = SearchAllFolders ? null : _viewer.SelectedFolder?.Folder?.LocalKey,
                    DateFromUtc = DateFrom?.ToUniversalTime(),
                    DateToUtc = DateTo?.ToUniversalTime(),
                    HasAttachments = SelectedAttachmentFilter == "With attachments" ? (bool?)true :
                                     (SelectedAttachmentFilter == "Without attachments" ? (bool?)false : null)
                };
                // The cap applies to the database query, before the in-memory filters, so a
                // filtered search can return fewer matches than actually exist beyond the first
                // 5000 rows.
                criteria.Limit = 5000;

                // Execute query on background thread
                var results = await Task.Run<IReadOnlyList<MessageRecord>>(() =>
                {
                    // Checked again after the query, so a run cancelled while the query ran
                    // returns an empty list.
                    if (token.IsCancellationRequested) return new List<MessageRecord>();

                    var list = _workspace.SearchMessages(criteria);
                    if (token.IsCancellationRequested) return new List<MessageRecord>();

                    // The keyword must stand in one of the checked fields; with all five main fields checked
                    // the query's own match over every field stands.
                    if (!string.IsNullOrWhiteSpace(KeywordText) && !(SearchSubject && SearchFrom && SearchTo && SearchBody && SearchAttachments))
                    {
                        // A null separator splits on whitespace, so "quarterly report" becomes two
                        // terms. Each term must appear in at least one checked field, so the terms
                        // combine with AND and the fields with OR.
                        var terms = KeywordText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        // Null fields count as empty, and matching is ordinal and
                        // case-insensitive, so "INVOICE" matches "invoice".
                        bool Has(string value, string term) => (value ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                        // Attachment names are loaded through GetAttachments per message and term,
                        // but only when the earlier checks fail, because || short-circuits.
                        list = list.Where(m => terms.All(t =>
                            (SearchSubject && Has(m.Subject, t)) || (SearchFrom && (Has(m.FromName, t) || Has(m.FromAddress, t))) ||
                            (SearchTo && (Has(m.ToLine, t) || Has(m.CcLine, t) || Has(m.BccLine, t))) || (SearchBody && Has(m.BodyText, t)) ||
                            (SearchHeaders && Has(m.Headers, t)) || (SearchAttachments && _workspace.GetAttachments(m.Id).Any(a => Has(a.FileName, t))))).ToList();
                    }

                    // Post-filter by cryptographic security classifications
                    if (SelectedSecurityFilter != "All")
                    {
                        // Each option tests different fields; a filter value not listed here keeps
                        // every message.
                        list = list.Where(m =>
                        {
                            var itemClass = m.ItemClass ?? string.Empty;
                            var mimeContent = m.MimeContent ?? string.Empty;
                            var body = m.BodyText ?? string.Empty;

                            if (SelectedSecurityFilter == "S/MIME Encrypted")
                            {
                                // Counts as encrypted if the item class contains "SMIME" or the
                                // MIME content contains "pkcs7-mime".
                                return itemClass.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       mimeContent.IndexOf("pkcs7-mime", StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            if (SelectedSecurityFilter == "Digitally Signed")
                            {
                                return itemClass.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       mimeContent.IndexOf("pkcs7-signature", StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            if (SelectedSecurityFilter == "OpenPGP Encrypted")
                            {
                                return body.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            if (SelectedSecurityFilter == "Unencrypted")
                            {
                                // Only the item class and the body are checked here; MIME content
                                // is not consulted for this option.
                                return itemClass.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) < 0 &&
                                       body.IndexOf("-----BEGIN PGP", StringComparison.OrdinalIgnoreCase) < 0;
                            }

                            return true;
                        }).ToList();
                    }

                    return list;
                });

                // After the await, execution continues on the caller's context, so the collection
                // updates below occur there.
                if (token.IsCancellationRequested)
                {
                    SearchStatusText = "Search was cancelled.";
                    return;
                }

                // Rows are added one at a time, so each add raises its own collection-changed
                // notification.
                foreach (var m in results)
                {
                    SearchResults.Add(m);
                }

                // N0 adds group separators under the current culture, for example 1234 shown as
                // "1,234" in en-US.
                SearchStatusText = $"{SearchResults.Count:N0} item(s) found matching criteria.";
            }
            catch (OperationCanceledException)
            {
                // Reached if the query or the Task.Run observes the token by throwing rather than
                // by returning early.
                SearchStatusText = "Search was cancelled.";
            }
            catch (Exception ex)
            {
                // The message is shown both in the status line and in an error dialog.
                SearchStatusText = $"Search error: {ex.Message}";
                _dialogs.ShowError(ex.Message, "Search Error");
            }
            finally
            {
                // Runs on success, cancellation and error alike, so the run command's predicate
                // returns true again.
                IsSearching = false;
            }
        }

        /// <summary>
        /// Sets the viewer's selected message first, then invokes the optional callback with the
        /// same record.
        /// </summary>
        private void NavigateToResult()
        {
            if (SelectedSearchResult != null)
            {
                _viewer.SelectedMessage = SelectedSearchResult;
                _onNavigateToMessage?.Invoke(SelectedSearchResult);
            }
        }

        /// <summary>
        /// The empty check looks only at SearchResults; the export dialog's view model receives the
        /// viewer, workspace and dialog service, not the result list.
        /// </summary>
        private void ExportResults()
        {
            if (SearchResults.Count == 0)
            {
                _dialogs.ShowInfo("No search results to export.", "Empty Results");
                return;
            }

            var dialog = new PstViewer.Views.ExportDialog
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = new ExportDialogViewModel(_viewer, _workspace, _dialogs)
            };
            // Modal: this method returns only after the dialog closes.
            dialog.ShowDialog();
        }

        // ====================================================================
        // Drive Scan Logic
        // ====================================================================
        public async Task ExecuteDriveScanAsync()
        {
            // Resets the counters and file list, replaces the cancellation source, builds the root
            // list, and awaits the scan service. It then adds the returned files and sets the
            // final status; cancellation and errors are reported through the status text.
            IsScanningDrives = true;
            DirectoriesScanned = 0;
            DiscoveredFiles.Clear();
            DriveScanStatusText = "Starting drive scan for PST and OST files...";

            // The old source is cancelled before it is disposed, so a scan still running observes
            // cancellation.
            _driveScanCancellation?.Cancel();
            _driveScanCancellation?.Dispose();
            _driveScanCancellation = new CancellationTokenSource();
            var token = _driveScanCancellation.Token;

            try
            {
                var targetRoots = new List<string>();
                // "All Drives" expands to ready fixed and removable drives, leaving out network
                // and optical drives; a blank selection leaves the root list empty.
                if (SelectedDrive == "All Drives")
                {
                    targetRoots.AddRange(DriveInfo.GetDrives()
                        .Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable))
                        .Select(d => d.RootDirectory.FullName));
                }
                else if (!string.IsNullOrWhiteSpace(SelectedDrive))
                {
                    targetRoots.Add(SelectedDrive);
                }

                // Progress<T> captures the current synchronization context when it is created, so
                // these property updates are posted back to it.
                var progress = new Progress<DriveScanProgress>(p =>
                {
                    DirectoriesScanned = p.DirectoriesScanned;
                    DriveScanStatusText = p.StatusMessage;
                });

                // Falls back to a new DriveScanService when the workspace does not provide one.
                IDriveScanService scanService = _workspace.DriveScanService ?? new DriveScanService();
                var found = await scanService.ScanDrivesAsync(targetRoots, IncludeOstFiles, progress, token);

                // Files appear only after the scan returns; during the scan only the counters and
                // status text change.
                foreach (var file in found)
                {
                    DiscoveredFiles.Add(file);
                }

                // Covers a service that returns partial results after cancellation instead of
                // throwing; both paths report the same message.
                if (token.IsCancellationRequested)
                {
                    DriveScanStatusText = $"Drive scan was cancelled. Found {DiscoveredFiles.Count} PST/OST files.";
                }
                else
                {
                    DriveScanStatusText = $"Scan finished. Found {DiscoveredFiles.Count} PST/OST files across {DirectoriesScanned:N0} folders.";
                }
            }
            catch (OperationCanceledException)
            {
                DriveScanStatusText = $"Drive scan was cancelled. Found {DiscoveredFiles.Count} PST/OST files.";
            }
            catch (Exception ex)
            {
                DriveScanStatusText = $"Scan error: {ex.Message}";
                _dialogs.ShowError(ex.Message, "Scan Error");
            }
            finally
            {
                IsScanningDrives = false;
            }
        }

        /// <summary>
        /// Exceptions from Cancel are swallowed, for example on a disposed source. The status text
        /// set here is later replaced by the scan's own cancellation or finish message.
        /// </summary>
        private void CancelDriveScan()
        {
            try
            {
                _driveScanCancellation?.Cancel();
            }
            catch (Exception)
            {
            }
            DriveScanStatusText = "Cancelling scan...";
        }

        /// <summary>
        /// The file is checked again because it may have been moved or deleted since the scan found
        /// it.
        /// </summary>
        private void OpenDiscoveredPst()
        {
            if (SelectedDiscoveredFile == null) return;
            if (!File.Exists(SelectedDiscoveredFile.FilePath))
            {
                _dialogs.ShowError($"The selected PST file no longer exists at the specified location:\n{SelectedDiscoveredFile.FilePath}", "File Not Found");
                return;
            }

            _onOpenPstDirectly?.Invoke(SelectedDiscoveredFile.FilePath);
        }

        /// <summary>
        /// Runs the same existence check and hands the path to the same callback as
        /// OpenDiscoveredPst.
        /// </summary>
        private void AddDiscoveredToQueue()
        {
            if (SelectedDiscoveredFile == null) return;
            if (!File.Exists(SelectedDiscoveredFile.FilePath))
            {
                _dialogs.ShowError($"The selected PST file no longer exists at the specified location:\n{SelectedDiscoveredFile.FilePath}", "File Not Found");
                return;
            }

            _onOpenPstDirectly?.Invoke(SelectedDiscoveredFile.FilePath);
        }

        /// <summary>
        /// Returns without any message if nothing is selected or the file is gone.
        /// </summary>
        private void OpenFileLocation()
        {
            if (SelectedDiscoveredFile == null || !File.Exists(SelectedDiscoveredFile.FilePath)) return;
            try
            {
                // The /select switch opens the containing folder with the file highlighted; the
                // path is quoted so spaces in it survive.
                Process.Start("explorer.exe", $"/select,\"{SelectedDiscoveredFile.FilePath}\"");
            }
            catch (Exception ex)
            {
                _dialogs.ShowError($"Could not open file location in Windows Explorer:\n{ex.Message}", "Open File Location");
            }
        }
    }
}
