/*
 * Backs an advanced message search form: bound properties hold the criteria, and the run command
 * turns them into a SearchCriteria query against the case workspace. The returned rows are then
 * narrowed on a worker thread by the checked keyword fields and the security filter, and copied
 * into SearchResults on the calling context. IsSearching gates the run command and is cleared in a
 * finally block, so a failed or cancelled search re-enables it. Other commands reset the criteria,
 * set date ranges from presets, hand a selected result to the main viewer and an optional
 * callback, and open an export dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Mvvm;
using PstViewer.Services;
using PstViewer.Views;

namespace PstViewer.ViewModels;

public sealed class AdvancedSearchViewModel : ViewModelBase
{
    private readonly MainViewModel _viewer;
    private readonly CaseWorkspaceService _workspace;
    private readonly IDialogService _dialogs;
    private readonly Action<MessageRecord>? _onNavigateToMessage;
    /// <summary>
    /// Source for the running search's token; each new run cancels the previous source before
    /// replacing it, and the worker checks the token before and after the workspace query.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;

    public ObservableCollection<MessageRecord> SearchResults { get; } = new();

    public AdvancedSearchViewModel(
        MainViewModel viewer,
        CaseWorkspaceService workspace,
        IDialogService dialogs,
        Action<MessageRecord>? onNavigateToMessage = null,
        Action<string>? onOpenPstDirectly = null) // Pro+'s drive-scan callback; Pro has no drive scan
    {
        _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _onNavigateToMessage = onNavigateToMessage;

        // The can-execute check returns false while IsSearching is true.
        RunAdvancedSearchCommand = new AsyncRelayCommand(
            _ => ExecuteAdvancedSearchAsync(),
            _ => !IsSearching);

        ResetSearchCriteriaCommand = new RelayCommand(_ => ResetCriteria());
        // Navigation is offered only while a result is selected.
        NavigateToResultCommand = new RelayCommand(_ => NavigateToResult(), _ => SelectedSearchResult is not null);
        ExportResultsCommand = new RelayCommand(_ => ExportResults());
        // The parameter is turned into text, so a null parameter falls to the default branch and
        // clears both dates.
        SetDatePresetCommand = new RelayCommand(p => SetDatePreset(p?.ToString()));
    }

    public MainViewModel Viewer => _viewer;

    private string? _keywordText;
    public string? KeywordText
    {
        get => _keywordText;
        set => SetProperty(ref _keywordText, value);
    }

    private bool _searchSubject = true;
    public bool SearchSubject
    {
        get => _searchSubject;
        set => SetProperty(ref _searchSubject, value);
    }

    private bool _searchFrom = true;
    public bool SearchFrom
    {
        get => _searchFrom;
        set => SetProperty(ref _searchFrom, value);
    }

    private bool _searchTo = true;
    public bool SearchTo
    {
        get => _searchTo;
        set => SetProperty(ref _searchTo, value);
    }

    private bool _searchBody = true;
    public bool SearchBody
    {
        get => _searchBody;
        set => SetProperty(ref _searchBody, value);
    }

    private bool _searchAttachments = true;
    public bool SearchAttachments
    {
        get => _searchAttachments;
        set => SetProperty(ref _searchAttachments, value);
    }

    /// <summary>
    /// Headers are the one field off by default and after ResetCriteria; the keyword post-filter
    /// runs only when one of the five main fields is off, so checking headers changes nothing while
    /// those five are all on.
    /// </summary>
    private bool _searchHeaders;
    public bool SearchHeaders
    {
        get => _searchHeaders;
        set => SetProperty(ref _searchHeaders, value);
    }

    /// <summary>
    /// "All" is a sentinel that ExecuteAdvancedSearchAsync maps to no category filter.
    /// </summary>
    private string? _selectedCategory = "All";
    public string? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    private DateTime? _dateFrom;
    public DateTime? DateFrom
    {
        get => _dateFrom;
        set => SetProperty(ref _dateFrom, value);
    }

    private DateTime? _dateTo;
    public DateTime? DateTo
    {
        get => _dateTo;
        set => SetProperty(ref _dateTo, value);
    }

    /// <summary>
    /// Only "With attachments" and "Without attachments" set HasAttachments; any other value,
    /// including "All", leaves it null.
    /// </summary>
    private string? _selectedAttachmentFilter = "All";
    public string? SelectedAttachmentFilter
    {
        get => _selectedAttachmentFilter;
        set => SetProperty(ref _selectedAttachmentFilter, value);
    }

    /// <summary>
    /// Matched against exact labels in the post-filter; an unmatched label other than "All" keeps
    /// every item.
    /// </summary>
    private string? _selectedSecurityFilter = "All";
    public string? SelectedSecurityFilter
    {
        get => _selectedSecurityFilter;
        set => SetProperty(ref _selectedSecurityFilter, value);
    }

    /// <summary>
    /// When true the folder key is left null; when false the main viewer's selected folder supplies
    /// it, and with no folder selected it is null as well.
    /// </summary>
    private bool _searchAllFolders = true;
    public bool SearchAllFolders
    {
        get => _searchAllFolders;
        set => SetProperty(ref _searchAllFolders, value);
    }

    private bool _isSearching;
    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    private string _searchStatusText = "Enter search parameters and click 'Run Search'.";
    public string SearchStatusText
    {
        get => _searchStatusText;
        private set => SetProperty(ref _searchStatusText, value);
    }

    private MessageRecord? _selectedSearchResult;
    public MessageRecord? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => SetProperty(ref _selectedSearchResult, value);
    }

    public ICommand RunAdvancedSearchCommand { get; }
    public ICommand ResetSearchCriteriaCommand { get; }
    public ICommand NavigateToResultCommand { get; }
    public ICommand ExportResultsCommand { get; }
    public ICommand SetDatePresetCommand { get; }

    private void SetDatePreset(string? preset)
    {
        // Presets use local time; the dates are converted to UTC only when a search runs.
        var now = DateTime.Now;
        switch (preset?.ToLowerInvariant())
        {
            case "today":
                DateFrom = now.Date;
                // Ends on the last tick of today, so the range covers 00:00 through
                // 23:59:59.9999999 inclusively.
                DateTo = now.Date.AddDays(1).AddTicks(-1);
                break;
            case "week":
                // Starts at midnight seven days back and ends now, so the range spans a little
                // over seven days; at 15:00 on a Wednesday it starts at 00:00 the previous
                // Wednesday.
                DateFrom = now.Date.AddDays(-7);
                DateTo = now;
                break;
            case "month":
                DateFrom = now.Date.AddMonths(-1);
                DateTo = now;
                break;
            case "year":
                // Year to date starts at 1 January of the current year.
                DateFrom = new DateTime(now.Year, 1, 1);
                DateTo = now;
                break;
            default:
                // Any other preset, including null, clears both dates.
                DateFrom = null;
                DateTo = null;
                break;
        }
    }

    /// <summary>
    /// Restores the same defaults as the field initializers and also empties the results, with a
    /// reset message in place of the initial prompt.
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

    public async Task ExecuteAdvancedSearchAsync()
    {
        // Results are cleared before the query so the list never shows rows from the previous run.
        IsSearching = true;
        SearchStatusText = "Searching database...";
        SearchResults.Clear();

        // Cancelling the previous source signals any earlier run still holding its token; the new
        // source is used only by this run.
        _searchCancellation?.Cancel();
        _searchCancellation = new CancellationTokenSource();
        var token = _searchCancellation.Token;

        try
        {
            // Local dates are converted to UTC here; Limit caps the query at 5000 rows before the
            // in-memory filters, so filtering can leave fewer.
            var criteria = new SearchCriteria
            {
                Text = KeywordText,
                Category = SelectedCategory == "All" ? null : SelectedCategory,
                FolderKey = SearchAllFolders ? null : _viewer.SelectedFolder?.Folder?.LocalKey,
                DateFromUtc = DateFrom?.ToUniversalTime(),
                DateToUtc = DateTo?.ToUniversalTime(),
                HasAttachments = SelectedAttachmentFilter == "With attachments" ? true :
                                 SelectedAttachmentFilter == "Without attachments" ? false : (bool?)null,
                Limit = 5000
            };

            // The query and filters run on a thread-pool thread; an empty list is returned as soon
            // as cancellation is seen at either checkpoint.
            var results = await Task.Run<IReadOnlyList<MessageRecord>>(() =>
            {
                if (token.IsCancellationRequested) return new List<MessageRecord>();
                var items = _workspace.SearchMessages(criteria);
                if (token.IsCancellationRequested) return new List<MessageRecord>();

                // The keyword must stand in one of the checked fields; with all five main fields checked
                // the query's own match over every field stands.
                if (!string.IsNullOrWhiteSpace(KeywordText) && !(SearchSubject && SearchFrom && SearchTo && SearchBody && SearchAttachments))
                {
                    // Splitting on null splits on whitespace; every term must appear,
                    // case-insensitively as a substring, in at least one checked field. With only
                    // Subject checked, "budget Q3" keeps "Q3 budget review" but drops "Budget
                    // draft".
                    var terms = KeywordText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    bool Has(string value, string term) => (value ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                    // Attachments are looked up per message and per term, and only when
                    // SearchAttachments is on and every earlier field check for that term failed,
                    // since the || chain stops at the first match.
                    items = items.Where(m => terms.All(t =>
                        (SearchSubject && Has(m.Subject, t)) || (SearchFrom && (Has(m.FromName, t) || Has(m.FromAddress, t))) ||
                        (SearchTo && (Has(m.ToLine, t) || Has(m.CcLine, t) || Has(m.BccLine, t))) || (SearchBody && Has(m.BodyText, t)) ||
                        (SearchHeaders && Has(m.Headers, t)) || (SearchAttachments && _workspace.GetAttachments(m.Id).Any(a => Has(a.FileName, t))))).ToList();
                }

                // Post-filter by security context if requested
                if (SelectedSecurityFilter != "All")
                {
                    // Each label inspects item class, MIME content or body text; "Unencrypted"
                    // checks only item class and body.
                    items = items.Where(m =>
                    {
                        // Null fields become empty strings so IndexOf never receives null.
                        var itemClass = m.ItemClass ?? string.Empty;
                        var body = m.BodyText ?? string.Empty;
                        var mime = m.MimeContent ?? string.Empty;
                        if (SelectedSecurityFilter == "S/MIME Encrypted")
                            return itemClass.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   mime.IndexOf("pkcs7-mime", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (SelectedSecurityFilter == "Digitally Signed")
                            return itemClass.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   mime.IndexOf("pkcs7-signature", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (SelectedSecurityFilter == "OpenPGP Encrypted")
                            return body.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (SelectedSecurityFilter == "Unencrypted")
                            return itemClass.IndexOf("SMIME", StringComparison.OrdinalIgnoreCase) < 0 &&
                                   body.IndexOf("-----BEGIN PGP", StringComparison.OrdinalIgnoreCase) < 0;
                        return true;
                    }).ToList();
                }

                return items;
            });

            // A cancelled run adds none of its rows, even when the worker had already finished.
            if (token.IsCancellationRequested)
            {
                SearchStatusText = "Search was cancelled.";
                return;
            }

            // Rows are added after the await, on the context that started the search rather than
            // the worker thread.
            foreach (var m in results)
                SearchResults.Add(m);

            // N0 adds group separators, so 1234 results show as "1,234 item(s)…" under an English
            // culture.
            SearchStatusText = $"{SearchResults.Count:N0} item(s) found matching criteria.";
        }
        catch (OperationCanceledException)
        {
            SearchStatusText = "Search was cancelled.";
        }
        catch (Exception ex)
        {
            // Other failures are reported both in the status line and in an error dialog.
            SearchStatusText = $"Search error: {ex.Message}";
            _dialogs.ShowError(ex.Message, "Search Error");
        }
        finally
        {
            // Runs on every exit path, including the cancelled return, so the run command becomes
            // available again.
            IsSearching = false;
        }
    }

    private void NavigateToResult()
    {
        if (SelectedSearchResult is not null)
        {
            // The viewer's selection is set before the callback runs, so the callback sees the
            // message already selected.
            _viewer.SelectedMessage = SelectedSearchResult;
            _onNavigateToMessage?.Invoke(SelectedSearchResult);
        }
    }

    private void ExportResults()
    {
        // Export is refused with an info dialog when there are no results.
        if (SearchResults.Count == 0)
        {
            _dialogs.ShowInfo("No search results to export.", "Empty Results");
            return;
        }

        // The dialog is modal and owned by the main window; its view model gets the viewer,
        // workspace and dialog service.
        var dialog = new ExportDialog
        {
            Owner = System.Windows.Application.Current.MainWindow,
            DataContext = new ExportDialogViewModel(_viewer, _workspace, _dialogs)
        };
        dialog.ShowDialog();
    }
}
