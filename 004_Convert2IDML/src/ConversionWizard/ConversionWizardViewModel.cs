/*
 * Runs a wizard that searches the disk, either everywhere or in chosen folders, for documents of
 * the selected types, lists the matches in a filterable view, and hands selected items to a
 * coordinator that converts them to IDML. The search service reports progress, matches and
 * completion through callbacks. Those callbacks are buffered under a lock, tagged with a
 * generation number, and drained in batches on the dispatcher, so output from an abandoned search
 * is dropped. Phase moves from Setup to Searching to Results, and back to Setup on cancel or new
 * search. Output settings are snapshotted when a search starts and used for the rest of that
 * session. The coordinator reports progress back through UpdateItemStatus, which also drives a
 * timer that refreshes elapsed conversion times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using Convert2IDML.Entities;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard;

public sealed class ConversionWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Setup is the editable state before a search, Searching lasts while the service runs, and
    /// Results follows completion. Many setting methods below act only in Setup.
    /// </summary>
    public enum PhaseKind
    {
        Setup,
        Searching,
        Results
    }

    /// <summary>
    /// SelectedStatusFilter maps each member to the item status of the same name. All maps to null,
    /// which means no status restriction.
    /// </summary>
    public enum StatusFilterKind
    {
        All,
        Ready,
        Queued,
        Converting,
        Converted,
        Canceled,
        Errored
    }

    /// <summary>
    /// Snapshot of the output settings taken at BeginSearch, so destinations and the summary text
    /// stay fixed for the session even if the settings change afterwards.
    /// </summary>
    private sealed class SessionOutputLocation
    {
        public FenleLioSeEnums.DirectoryOutputType DirectoryDestination { get; init; }

        public string UserSpecifiedDirectoryDestination { get; init; }

        public string DisplaySummary { get; init; }
    }


    /// <summary>
    /// The constructor gives the coordinator a back-reference to this view model.
    /// </summary>
    private readonly ConversionWizardConversionCoordinator _coordinator;
    /// <summary>
    /// The session id and configuration are both set by BeginSearch and both cleared on completion
    /// or a recorded cancel; RecordSearchCanceledIfNeeded reports nothing once either is null.
    /// </summary>
    private string _searchSessionId;
    private ConversionWizardAnalytics.SearchConfiguration _searchAnalyticsConfiguration;
    private PhaseKind _phase;
    private ConversionWizardSearchScope _searchScopeChoice;
    /// <summary>
    /// The constructor replaces this initial value with the selection loaded from preferences.
    /// </summary>
    private HashSet<WizardDocumentType> _selectedSearchDocumentTypes = ConversionWizardSupportedDocumentTypes.DefaultSelection;
    private ObservableCollection<string> _specificSearchFolders = new ObservableCollection<string>();
    private SessionOutputLocation _sessionOutputLocation;
    private bool _ignoreWizardCreatedOutputs = true;
    private string _textFilter = string.Empty;
    private StatusFilterKind _statusFilter;
    private ConversionWizardSearchService.Progress _searchProgress = new ConversionWizardSearchService.Progress();
    private bool _isSearchPaused;
    /// <summary>
    /// ToggleColumn changes this set in place and saves it after each change.
    /// </summary>
    private HashSet<ConversionWizardColumn> _visibleColumns = ConversionWizardPreferences.LoadVisibleColumns();
    /// <summary>
    /// The queue count getters read this value and discard it; RefreshQueuePresentation increments
    /// it before raising their change notifications.
    /// </summary>
    private int _queuePresentationRevision;
    private bool _isOverviewExpanded = true;
    private OmniCaldenixUpsellContext _presentedOmniCaldenixUpsellContext;
    /// <summary>
    /// These cached overview values change only in RebuildOverviewBreakdown, which raises their
    /// notifications together.
    /// </summary>
    private int _overviewTotalFileCount;
    private int _overviewReadyFileCount;
    private string _overviewFormattedTotalFileCount = "0";
    private IReadOnlyList<ConversionWizardBreakdownEntry> _overviewFileTypeBreakdown = Array.Empty<ConversionWizardBreakdownEntry>();
    private IReadOnlyList<ConversionWizardBreakdownEntry> _overviewStatusBreakdown = Array.Empty<ConversionWizardBreakdownEntry>();
    /// <summary>
    /// The default value means no search is being timed, and the completion summary then reports
    /// zero elapsed time.
    /// </summary>
    private DateTime _searchStartedAt;
    /// <summary>
    /// Non-null exactly while the elapsed-time refresh is running; Start and Stop both key off this
    /// null check.
    /// </summary>
    private DispatcherTimer _conversionTimeRefreshTimer;
    private readonly ConversionWizardSearchService _searchService = new ConversionWizardSearchService();
    /// <summary>
    /// The default view of Items, so any control bound to Items shares this filter.
    /// </summary>
    private readonly ListCollectionView _resultsView;
    /// <summary>
    /// Guards the generation counter and the pending-work fields after it, which search callbacks
    /// and dispatcher drains both touch.
    /// </summary>
    private readonly object _searchUiLock = new();
    /// <summary>
    /// BeginSearch captures this value into every callback; a callback or drain carrying an older
    /// value is ignored.
    /// </summary>
    private int _searchGeneration;
    /// <summary>
    /// Keeps at most one drain queued on the dispatcher at a time.
    /// </summary>
    private bool _searchDrainScheduled;
    private bool _finishSearchRequested;
    private ConversionWizardSearchService.Progress _latestSearchProgress;
    /// <summary>
    /// Looks items up by id for the conversion methods and rejects a second item with the same id
    /// in AppendItem.
    /// </summary>
    private readonly ConversionWizardItemIndex _itemIndex = new ConversionWizardItemIndex();
    private readonly List<ConversionWizardFileItem> _pendingSearchMatches = new List<ConversionWizardFileItem>();
    /// <summary>
    /// Starts at MinValue so the first drain of a search always refreshes progress.
    /// </summary>
    private DateTime _lastSearchUiUtc = DateTime.MinValue;
    /// <summary>
    /// Caps how many matches a single drain appends. For example, 1,000 pending matches are added
    /// over three dispatcher passes of 400, 400 and 200.
    /// </summary>
    private const int SearchMatchBatchSize = 400;
    /// <summary>
    /// Progress and overview updates are refreshed at most once per 100 ms, except on the final
    /// drain.
    /// </summary>
    private const int SearchUiThrottleMs = 100;


    /// <summary>
    /// Raised from FinishSearchOnUi after Phase switches to Results.
    /// </summary>
    public event EventHandler<ConversionWizardSearchCompleteSummary> SearchCompleted;

    /// <summary>
    /// ConfirmAndEnqueueSelected reads DidConvert and SuppressionChecked from the args right after
    /// Invoke returns, so a handler must answer synchronously.
    /// </summary>
    internal event EventHandler<ConversionWizardLargeBatchWarningRequestEventArgs> LargeBatchWarningRequested;

    /// <summary>
    /// ConvertSelected does nothing while this is true.
    /// </summary>
    public bool IsPresentingSearchComplete { get; set; }

    public ObservableCollection<ConversionWizardFileItem> Items { get; } = new ObservableCollection<ConversionWizardFileItem>();

    /// <summary>
    /// Restores the saved preferences first, then wires the results view. Phase still holds the
    /// Setup default here, so the two reload calls pass their guards.
    /// </summary>
    public ConversionWizardViewModel(ConversionWizardConversionCoordinator coordinator)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _coordinator.ViewModel = this;
        _ignoreWizardCreatedOutputs = ConversionWizardPreferences.LoadIgnoreWizardOutputs();
        (ConversionWizardSearchScope searchScope, List<string> specificSearchFolders) = ConversionWizardPreferences.LoadSearchScopeAndFolders();
        _searchScopeChoice = searchScope;
        foreach (string folder in specificSearchFolders)
        {
            _specificSearchFolders.Add(folder);
        }

        _selectedSearchDocumentTypes = ConversionWizardPreferences.LoadSelectedSearchDocumentTypes();
        ReloadOutputLocationFromSettings();
        ReloadLoResPreviewFromSettings();
        // Live filtering on Status re-evaluates an item's visibility when its status changes. Text
        // or status filter changes still need an explicit Refresh.
        _resultsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Items);
        _resultsView.Filter = FilterResultItem;
        _resultsView.LiveFilteringProperties.Add(nameof(ConversionWizardFileItem.Status));
        _resultsView.IsLiveFiltering = true;
        RebuildOverviewBreakdown();
    }

    /// <summary>
    /// The setter is private because phase changes go through the search lifecycle methods, which
    /// run the teardown each change needs.
    /// </summary>
    public PhaseKind Phase
    {
        get => _phase;
        private set
        {
            if (SetProperty(ref _phase, value))
            {
                OnPropertyChanged(nameof(SummaryFooterText));
                OnPropertyChanged(nameof(ShowsConversionControls));
            }
        }
    }

    /// <summary>
    /// Saves only when the value changes, and re-evaluates CanBeginSearch because the scope decides
    /// whether folders are required.
    /// </summary>
    public ConversionWizardSearchScope SearchScopeChoice
    {
        get => _searchScopeChoice;
        set
        {
            if (SetProperty(ref _searchScopeChoice, value))
            {
                ConversionWizardPreferences.SaveSearchScopeMode(value);
                OnPropertyChanged(nameof(CanBeginSearch));
            }
        }
    }

    /// <summary>
    /// The setter replaces the whole set without saving it or removing unsupported types, unlike
    /// SetSearchDocumentType.
    /// </summary>
    public HashSet<WizardDocumentType> SelectedSearchDocumentTypes
    {
        get => _selectedSearchDocumentTypes;
        set
        {
            _selectedSearchDocumentTypes = value;
            OnPropertyChanged(nameof(SelectedSearchDocumentTypes));
            OnPropertyChanged(nameof(CanBeginSearch));
        }
    }

    public ObservableCollection<string> SpecificSearchFolders => _specificSearchFolders;

    /// <summary>
    /// Reads the current settings on each access, not the session snapshot.
    /// </summary>
    public FenleLioSeEnums.DirectoryOutputType DirectoryDestination =>
        OutputLocationSettings.GetSettings().DirectoryDestination;

    public string UserSpecifiedDirectoryDestination =>
        OutputLocationSettings.GetSettings().UserSpecifiedDirectoryDestination;

    public bool IgnoreWizardCreatedOutputs
    {
        get => _ignoreWizardCreatedOutputs;
        set
        {
            if (SetProperty(ref _ignoreWizardCreatedOutputs, value))
            {
                ConversionWizardPreferences.SaveIgnoreWizardOutputs(value);
            }
        }
    }

    public ICollectionView Results => _resultsView;

    /// <summary>
    /// The explicit Refresh is needed because live filtering tracks only Status, not the text
    /// filter.
    /// </summary>
    public string TextFilter
    {
        get => _textFilter;
        set
        {
            if (_textFilter == value)
            {
                return;
            }

            _textFilter = value;
            _resultsView.Refresh();
            OnPropertyChanged(nameof(TextFilter));
            OnPropertyChanged(nameof(SelectedFilteredCount));
            OnPropertyChanged(nameof(SummaryFooterText));
        }
    }

    /// <summary>
    /// As with TextFilter, Refresh re-applies FilterResultItem, which reads the new status filter
    /// through SelectedStatusFilter.
    /// </summary>
    public StatusFilterKind StatusFilter
    {
        get => _statusFilter;
        set
        {
            if (_statusFilter == value)
            {
                return;
            }

            _statusFilter = value;
            _resultsView.Refresh();
            OnPropertyChanged(nameof(StatusFilter));
            OnPropertyChanged(nameof(StatusFilterTitle));
            OnPropertyChanged(nameof(SelectedFilteredCount));
            OnPropertyChanged(nameof(SummaryFooterText));
        }
    }

    /// <summary>
    /// Search lifecycle methods use the setter to reset progress. DrainSearchUi writes the backing
    /// field directly and raises the notifications itself.
    /// </summary>
    public ConversionWizardSearchService.Progress SearchProgress
    {
        get => _searchProgress;
        private set
        {
            if (SetProperty(ref _searchProgress, value))
            {
                OnPropertyChanged(nameof(SummaryFooterText));
            }
        }
    }

    /// <summary>
    /// A paused search shows the conversion controls, so matches found so far can be converted
    /// mid-search.
    /// </summary>
    public bool IsSearchPaused
    {
        get => _isSearchPaused;
        private set
        {
            if (SetProperty(ref _isSearchPaused, value))
            {
                OnPropertyChanged(nameof(ShowsConversionControls));
            }
        }
    }

    public bool ShowPreviewBanner => ConversionWizardLicenseHelper.IsFormatLocked();

    /// <summary>
    /// The answer is false when no selected type is supported. Under SelectedFolders at least one
    /// listed folder must exist on disk, so a list whose folders were all deleted also gives false.
    /// EntireSystem needs only a supported type.
    /// </summary>
    public bool CanBeginSearch
    {
        get
        {
            if (_selectedSearchDocumentTypes.Count == 0
                || !_selectedSearchDocumentTypes.Any(ConversionWizardSupportedDocumentTypes.IsSupported))
            {
                return false;
            }

            if (_searchScopeChoice == ConversionWizardSearchScope.SelectedFolders)
            {
                return _specificSearchFolders.Any(Directory.Exists);
            }

            return true;
        }
    }

    /// <summary>
    /// Applies the same visibility test as the view to Items in collection order, ignoring any
    /// sorting on the view, and returns a materialized list.
    /// </summary>
    public IEnumerable<ConversionWizardFileItem> FilteredItems
    {
        get
        {
            ConversionWizardFileItem.StatusKind? statusFilter = SelectedStatusFilter();
            return Items.Where(item => ConversionWizardResultsFilter.IsVisible(item, _textFilter, statusFilter)).ToList();
        }
    }

    /// <summary>
    /// Counts over the filtered view, so selected items hidden by a filter are not included.
    /// </summary>
    public int SelectedFilteredCount => _resultsView.Cast<ConversionWizardFileItem>().Count(item => item.IsSelected);

    public bool HasVisibleResults => !_resultsView.IsEmpty;

    public string OutputFormatSummary => "IDML";

    public string StatusFilterTitle => ConversionWizardStatusFilterTitles.Title(_statusFilter);

    public IReadOnlyCollection<ConversionWizardColumn> VisibleColumns => _visibleColumns;

    public string SummaryFooterText =>
        Phase == PhaseKind.Searching
            ? $"Scanned: {SearchProgress.ScannedCount}  Matches: {SearchProgress.MatchCount}"
            : $"Matches: {Items.Count}  Visible: {_resultsView.Count}  Selected: {SelectedFilteredCount}";

    public bool IsColumnVisible(ConversionWizardColumn column) => _visibleColumns.Contains(column);

    /// <summary>
    /// The checkbox column can never be hidden, and at least two columns always stay visible;
    /// every change is saved to preferences.
    /// </summary>
    public void ToggleColumn(ConversionWizardColumn column)
    {
        if (column == ConversionWizardColumn.Checkbox)
        {
            return;
        }

        if (_visibleColumns.Contains(column))
        {
            // With three columns visible, one more can be hidden; with two left, further hide
            // requests are ignored.
            const int minimumVisibleColumns = 2;
            if (_visibleColumns.Count <= minimumVisibleColumns)
            {
                return;
            }

            _visibleColumns.Remove(column);
        }
        else
        {
            _visibleColumns.Add(column);
        }

        ConversionWizardPreferences.SaveVisibleColumns(_visibleColumns);
        OnPropertyChanged(nameof(VisibleColumns));
    }

    public void RefreshSummaryFooter() => OnPropertyChanged(nameof(SummaryFooterText));

    /// <summary>
    /// Only items that pass the current filters change; hidden items keep their selection.
    /// </summary>
    public void SetVisibleSelection(bool isSelected)
    {
        foreach (object raw in _resultsView)
        {
            if (raw is ConversionWizardFileItem item)
            {
                item.IsSelected = isSelected;
            }
        }

        RefreshSummaryFooter();
    }

    /// <summary>
    /// Asks every item, visible or not, to re-raise its status presentation.
    /// </summary>
    public void RefreshStatusBrushes()
    {
        foreach (ConversionWizardFileItem item in Items)
        {
            item.NotifyStatusPresentation();
        }
    }

    public bool IsOverviewExpanded
    {
        get => _isOverviewExpanded;
        set => SetProperty(ref _isOverviewExpanded, value);
    }

    public int OverviewTotalFileCount => _overviewTotalFileCount;

    public int OverviewReadyFileCount => _overviewReadyFileCount;

    public string OverviewFormattedTotalFileCount => _overviewFormattedTotalFileCount;

    public IReadOnlyList<ConversionWizardBreakdownEntry> OverviewFileTypeBreakdown => _overviewFileTypeBreakdown;

    public IReadOnlyList<ConversionWizardBreakdownEntry> OverviewStatusBreakdown => _overviewStatusBreakdown;

    /// <summary>
    /// During a search the ready count is still moving, so only the scanned count is shown.
    /// </summary>
    public string OverviewTotalFilesSecondaryLine
    {
        get
        {
            if (Phase == PhaseKind.Searching)
            {
                return $"Scanned: {SearchProgress.ScannedCount}";
            }

            return $"Ready: {OverviewReadyFileCount}\nScanned: {SearchProgress.ScannedCount}";
        }
    }

    /// <summary>
    /// The discarded read ties this getter to RefreshQueuePresentation; the count itself comes from
    /// the coordinator on each access.
    /// </summary>
    public int QueuedCount
    {
        get
        {
            _ = _queuePresentationRevision;
            return _coordinator.QueuedCount;
        }
    }

    public int ConvertingCount
    {
        get
        {
            _ = _queuePresentationRevision;
            return _coordinator.ConvertingCount;
        }
    }

    public bool IsQueuePaused
    {
        get
        {
            _ = _queuePresentationRevision;
            return _coordinator.QueuePaused;
        }
    }

    public bool HasActiveConversionWork
    {
        get
        {
            _ = _queuePresentationRevision;
            return _coordinator.HasActiveWork;
        }
    }

    /// <summary>
    /// During a search, conversion controls appear only while the search is paused.
    /// </summary>
    public bool ShowsConversionControls => Phase != PhaseKind.Searching || IsSearchPaused;

    public bool IsBatchConversionLocked => ConversionWizardSupportedDocumentTypes.ShowsOmniCaldenixUpsell;

    /// <summary>
    /// A search can resume only when the conversion queue is idle or paused.
    /// </summary>
    public bool CanResumeSearch => !HasActiveConversionWork || IsQueuePaused;

    /// <summary>
    /// Builds text such as "Queued: 3  •  Converting: 2  •  Slots: 2/8", with "  •  Paused"
    /// appended while the queue is paused. The 8 is the fixed denominator shown here.
    /// </summary>
    public string QueueSummary
    {
        get
        {
            const int maxConcurrentConversions = 8;
            var parts = new List<string>
            {
                $"Queued: {QueuedCount}",
                $"Converting: {ConvertingCount}",
                $"Slots: {ConvertingCount}/{maxConcurrentConversions}"
            };
            if (IsQueuePaused)
            {
                parts.Add("Paused");
            }

            return string.Join("  •  ", parts);
        }
    }

    /// <summary>
    /// During a session the snapshot's summary is shown; otherwise the live settings are shown.
    /// </summary>
    public string OutputLocationSummary =>
        _sessionOutputLocation != null
            && Phase is PhaseKind.Searching or PhaseKind.Results
            ? _sessionOutputLocation.DisplaySummary
            : OutputLocationSettings.GetDisplaySummary();

    public string LoResPreviewSummary => LoResConversionSettings.GetDisplaySummary();

    public string OverwriteUponConversionSummary => OverwriteConversionSettings.GetDisplaySummary();

    public OmniCaldenixUpsellContext PresentedOmniCaldenixUpsellContext
    {
        get => _presentedOmniCaldenixUpsellContext;
        set => SetProperty(ref _presentedOmniCaldenixUpsellContext, value);
    }

    public bool IsSearchDocumentTypeSupported(WizardDocumentType type) =>
        ConversionWizardSupportedDocumentTypes.IsSupported(type);

    /// <summary>
    /// Presents at most one context at a time; a second request is ignored until the current one is
    /// dismissed. Nothing is shown when ShowsOmniCaldenixUpsell is off.
    /// </summary>
    public void PresentOmniCaldenixUpsellIfNeeded(OmniCaldenixUpsellContext context)
    {
        if (_presentedOmniCaldenixUpsellContext != null || !ConversionWizardSupportedDocumentTypes.ShowsOmniCaldenixUpsell)
        {
            return;
        }

        PresentedOmniCaldenixUpsellContext = context;
    }

    public void DismissOmniCaldenixUpsell() => PresentedOmniCaldenixUpsellContext = null;

    /// <summary>
    /// Selecting an unsupported type does nothing. Deselecting always removes the type, and the set
    /// is edited in place and saved after each accepted change.
    /// </summary>
    public void SetSearchDocumentType(WizardDocumentType documentType, bool selected)
    {
        if (selected)
        {
            if (!ConversionWizardSupportedDocumentTypes.IsSupported(documentType))
            {
                return;
            }

            _selectedSearchDocumentTypes.Add(documentType);
        }
        else
        {
            _selectedSearchDocumentTypes.Remove(documentType);
        }

        ConversionWizardPreferences.SaveSelectedSearchDocumentTypes(_selectedSearchDocumentTypes);
        OnPropertyChanged(nameof(SelectedSearchDocumentTypes));
        OnPropertyChanged(nameof(CanBeginSearch));
    }

    /// <summary>
    /// Adds each chosen folder not already listed, comparing paths case-insensitively. A cancelled
    /// dialog leaves everything unchanged.
    /// </summary>
    public void AddSearchFolders()
    {
        var dialog = new OpenFolderDialog
        {
            Multiselect = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        foreach (string folder in dialog.FolderNames)
        {
            if (!_specificSearchFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                _specificSearchFolders.Add(folder);
            }
        }

        // Going through the property setter also saves the new scope mode and raises its
        // notifications.
        if (_searchScopeChoice == ConversionWizardSearchScope.EntireSystem)
        {
            SearchScopeChoice = ConversionWizardSearchScope.SelectedFolders;
        }

        ConversionWizardPreferences.SaveSearchFolders(_specificSearchFolders);
        OnPropertyChanged(nameof(CanBeginSearch));
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift the unvisited entries, and removes every
    /// case-insensitive match, not just the first.
    /// </summary>
    public void RemoveSearchFolder(string folderPath)
    {
        for (var index = _specificSearchFolders.Count - 1; index >= 0; index--)
        {
            if (string.Equals(_specificSearchFolders[index], folderPath, StringComparison.OrdinalIgnoreCase))
            {
                _specificSearchFolders.RemoveAt(index);
            }
        }

        ConversionWizardPreferences.SaveSearchFolders(_specificSearchFolders);
        OnPropertyChanged(nameof(CanBeginSearch));
    }

    /// <summary>
    /// Outside Setup the session snapshot decides the destination, so reloading is skipped.
    /// </summary>
    public void ReloadOutputLocationFromSettings()
    {
        if (Phase != PhaseKind.Setup)
        {
            return;
        }

        OutputLocationSettings.ReloadOtherLabelStateFromSettings();
        OnPropertyChanged(nameof(DirectoryDestination));
        OnPropertyChanged(nameof(UserSpecifiedDirectoryDestination));
        OnPropertyChanged(nameof(OutputLocationSummary));
    }

    public void ReloadLoResPreviewFromSettings()
    {
        if (Phase != PhaseKind.Setup)
        {
            return;
        }

        OnPropertyChanged(nameof(LoResPreviewSummary));
    }

    public void ReloadOverwritePreviewFromSettings()
    {
        if (Phase != PhaseKind.Setup)
        {
            return;
        }

        OnPropertyChanged(nameof(OverwriteUponConversionSummary));
    }

    /// <summary>
    /// Notifications are raised only when Save reports success; any phase other than Setup is
    /// ignored.
    /// </summary>
    public void SaveDirectoryDestination(FenleLioSeEnums.DirectoryOutputType destination)
    {
        if (Phase != PhaseKind.Setup)
        {
            return;
        }

        if (OutputLocationSettings.Save(destination, null, false))
        {
            OnPropertyChanged(nameof(DirectoryDestination));
            OnPropertyChanged(nameof(UserSpecifiedDirectoryDestination));
            OnPropertyChanged(nameof(OutputLocationSummary));
        }
    }

    /// <summary>
    /// The third Save argument is true here and false in SaveDirectoryDestination; notifications
    /// again depend on the result.
    /// </summary>
    public void ChooseOutputFolder()
    {
        if (Phase != PhaseKind.Setup)
        {
            return;
        }

        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (OutputLocationSettings.Save(
                FenleLioSeEnums.DirectoryOutputType.UserSpecifiedLocation,
                dialog.FolderName,
                true))
        {
            OnPropertyChanged(nameof(DirectoryDestination));
            OnPropertyChanged(nameof(UserSpecifiedDirectoryDestination));
            OnPropertyChanged(nameof(OutputLocationSummary));
        }
    }

    /// <summary>
    /// An entire-system search starts only after the caller confirms it; otherwise the call returns
    /// without changes.
    /// </summary>
    public void BeginSearch(bool confirmedEntireSystem)
    {
        ConversionWizardSearchService.Scope scope;
        if (_searchScopeChoice == ConversionWizardSearchScope.EntireSystem)
        {
            if (!confirmedEntireSystem)
            {
                return;
            }

            scope = new ConversionWizardSearchService.Scope(ConversionWizardSearchService.ScopeKind.EntireSystem, null);
        }
        else
        {
            // ToList passes a copy, so later edits to the folder list do not reach the running
            // search.
            scope = new ConversionWizardSearchService.Scope(
                ConversionWizardSearchService.ScopeKind.SelectedFolders,
                _specificSearchFolders.ToList());
        }

        // Taking the new generation before clearing items means a drain already queued from an
        // earlier search finds a mismatch and drops its batch.
        int generation = AbandonSearchUiWork();
        ClearResultItems();
        StopConversionTimeRefresh();
        IsOverviewExpanded = true;
        SearchProgress = new ConversionWizardSearchService.Progress();
        IsSearchPaused = false;
        _searchStartedAt = DateTime.Now;
        // Phase must be Searching before CaptureSessionOutputLocation and
        // DestinationOutputLocation run; otherwise the summary and the destination passed to the
        // search would come from live settings instead of the snapshot.
        Phase = PhaseKind.Searching;
        RebuildOverviewBreakdown();
        CaptureSessionOutputLocation();
        _searchAnalyticsConfiguration = MakeSearchAnalyticsConfiguration();
        _searchSessionId = Guid.NewGuid().ToString();
        ConversionWizardAnalytics.RecordSearchStart(_searchAnalyticsConfiguration, _searchSessionId);
        ConversionDestinationURL.OutputLocation destination = DestinationOutputLocation();
        // Each callback closes over this search's generation, which lets the Queue methods reject
        // output from a search that has since been abandoned.
        _searchService.SearchAsync(
            scope,
            _selectedSearchDocumentTypes,
            destination,
            _ignoreWizardCreatedOutputs,
            progress => QueueSearchProgress(generation, progress),
            item => QueueSearchMatch(generation, item),
            () => QueueSearchFinish(generation));
    }

    /// <summary>
    /// The flag is set before the service pauses so the conversion controls appear immediately.
    /// </summary>
    public void PauseSearch()
    {
        IsSearchPaused = true;
        _searchService.Pause();
    }

    /// <summary>
    /// Ignored while conversions are running and the queue is not paused.
    /// </summary>
    public void ResumeSearch()
    {
        if (!CanResumeSearch)
        {
            return;
        }

        IsSearchPaused = false;
        _searchService.Resume();
    }

    /// <summary>
    /// Records the cancel first, because RecordSearchCanceledIfNeeded reports only while Phase is
    /// still Searching. The reloads run last, after Phase returns to Setup, so their guards pass.
    /// </summary>
    public void CancelSearch()
    {
        RecordSearchCanceledIfNeeded(ConversionWizardSearchCancelReason.CancelSearch);
        _searchService.Cancel();
        AbandonSearchUiWork();
        ClearResultItems();
        StopConversionTimeRefresh();
        SearchProgress = new ConversionWizardSearchService.Progress();
        IsSearchPaused = false;
        _searchStartedAt = default;
        ClearSessionOutputLocation();
        Phase = PhaseKind.Setup;
        ReloadOutputLocationFromSettings();
        ReloadLoResPreviewFromSettings();
    }

    /// <summary>
    /// Performs the same teardown as CancelSearch from any phase. The analytics helper decides
    /// whether the current phase counts as a cancelled search.
    /// </summary>
    public void NewSearch()
    {
        if (ConversionWizardAnalytics.ShouldRecordSearchCanceled(Phase))
        {
            RecordSearchCanceledIfNeeded(ConversionWizardSearchCancelReason.NewSearch);
        }

        _searchService.Cancel();
        AbandonSearchUiWork();
        ClearResultItems();
        StopConversionTimeRefresh();
        SearchProgress = new ConversionWizardSearchService.Progress();
        IsSearchPaused = false;
        _searchStartedAt = default;
        ClearSessionOutputLocation();
        Phase = PhaseKind.Setup;
        ReloadOutputLocationFromSettings();
        ReloadLoResPreviewFromSettings();
    }

    /// <summary>
    /// The checks run in order: batch lock with upsell, license, then any open upsell or completion
    /// presentation. The first failing check stops the call.
    /// </summary>
    public void ConvertSelected()
    {
        if (IsBatchConversionLocked)
        {
            PresentOmniCaldenixUpsellIfNeeded(new OmniCaldenixUpsellContext
            {
                Kind = OmniCaldenixUpsellContextKind.BatchConversion
            });
            return;
        }

        if (!EnsureLicensedForConversion())
        {
            return;
        }

        if (PresentedOmniCaldenixUpsellContext != null || IsPresentingSearchComplete)
        {
            return;
        }

        // Only items that pass the current filters, are selected and have a status that allows
        // enqueueing are sent.
        var itemIds = FilteredItems
            .Where(i => i.IsSelected && ConversionWizardFileItem.IsConvertibleForEnqueue(i.Status))
            .Select(i => i.Id)
            .ToList();

        ConfirmAndEnqueueSelected(itemIds);
    }

    /// <summary>
    /// ShouldPrompt decides whether to ask. When it asks, the handler's answer decides, and a
    /// cancel enqueues nothing. When it does not ask, the batch is enqueued; for example, 30 items
    /// with the warning suppressed record a Skipped outcome first, while 10 items are enqueued
    /// without any record.
    /// </summary>
    private void ConfirmAndEnqueueSelected(List<Guid> itemIds)
    {
        const int largeBatchThreshold = 25;
        int selectedCount = itemIds.Count;
        bool showWarning = ConversionWizardPreferences.LoadShowLargeBatchWarning();
        if (ConversionWizardLargeBatchWarning.ShouldPrompt(selectedCount, showWarning))
        {
            var request = new ConversionWizardLargeBatchWarningRequestEventArgs(selectedCount);
            LargeBatchWarningRequested?.Invoke(this, request);
            if (request.DidConvert)
            {
                // Suppression is saved only when the user also chose to convert.
                if (request.SuppressionChecked)
                {
                    ConversionWizardPreferences.SaveShowLargeBatchWarning(false);
                }

                ConversionWizardAnalytics.RecordLargeBatchWarning(
                    selectedCount,
                    ConversionWizardLargeBatchWarning.Outcome.Converted,
                    !request.SuppressionChecked);
                EnqueueSelectedBatch(itemIds);
            }
            else
            {
                ConversionWizardAnalytics.RecordLargeBatchWarning(
                    selectedCount,
                    ConversionWizardLargeBatchWarning.Outcome.Canceled,
                    showAgain: true);
            }

            return;
        }

        if (selectedCount > largeBatchThreshold)
        {
            ConversionWizardAnalytics.RecordLargeBatchWarning(
                selectedCount,
                ConversionWizardLargeBatchWarning.Outcome.Skipped,
                showAgain: false);
        }

        EnqueueSelectedBatch(itemIds);
    }

    /// <summary>
    /// The id count and the format string go to the coordinator with the ids, and the queue display
    /// is then refreshed.
    /// </summary>
    private void EnqueueSelectedBatch(List<Guid> itemIds)
    {
        _coordinator.EnqueueBatch(
            itemIds,
            itemIds.Count,
            "idml");
        RefreshQueuePresentation();
    }

    /// <summary>
    /// An unknown id, or a status for which the convert action is not shown, is ignored.
    /// </summary>
    public void ConvertThisFile(Guid itemId)
    {
        if (!EnsureLicensedForConversion())
        {
            return;
        }

        ConversionWizardFileItem item = FindItem(itemId);
        if (item == null || !ConversionWizardFileItem.ShowsConvertThisFileAction(item.Status))
        {
            return;
        }

        _coordinator.Enqueue(new[] { itemId });
        RefreshQueuePresentation();
    }

    /// <summary>
    /// Only items currently in Converted status are queued again.
    /// </summary>
    public void ReconvertThisFile(Guid itemId)
    {
        if (!EnsureLicensedForConversion())
        {
            return;
        }

        ConversionWizardFileItem item = FindItem(itemId);
        if (item == null || item.Status != ConversionWizardFileItem.StatusKind.Converted)
        {
            return;
        }

        _coordinator.Enqueue(new[] { itemId });
        RefreshQueuePresentation();
    }

    public void PauseConversionQueue()
    {
        _coordinator.PauseQueue();
        RefreshQueuePresentation();
    }

    public void ResumeConversionQueue()
    {
        _coordinator.ResumeQueue();
        RefreshQueuePresentation();
    }

    public void ClearConversionQueue()
    {
        _coordinator.ClearQueuedJobs();
        RefreshQueuePresentation();
    }

    /// <summary>
    /// Does nothing when the application is unlicensed or the save dialog is cancelled. Write
    /// exceptions are reported in a message box.
    /// </summary>
    public void ExportResultsToCSV()
    {
        if (!ApplicationLicenseHelper.IsLicensed())
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = "Conversion Wizard Results.csv",
            Filter = "CSV files (*.csv)|*.csv"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The exporter gets a copy, so a column toggle during the export does not change the
            // set it is reading.
            var visibleColumns = new HashSet<ConversionWizardColumn>(_visibleColumns);
            ConversionWizardCSVExporter.Write(
                FilteredItems,
                visibleColumns,
                DestinationOutputLocation(),
                dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void RevealSourceFile(Guid itemId)
    {
        ConversionWizardFileItem item = FindItem(itemId);
        if (item == null)
        {
            return;
        }

        TryRevealPath(item.SourcePath, "Reveal Source");
    }

    /// <summary>
    /// Does nothing when the item is unknown or no converted output exists for it.
    /// </summary>
    public void RevealConvertedFile(Guid itemId)
    {
        ConversionWizardFileItem item = FindItem(itemId);
        string destinationPath = item == null ? null : ExistingDestinationPath(item);
        if (string.IsNullOrEmpty(destinationPath))
        {
            return;
        }

        TryRevealPath(destinationPath, "Reveal Converted");
    }

    /// <summary>
    /// Shell launch exceptions are shown to the user with the path and are not rethrown.
    /// </summary>
    public void OpenSourceFile(Guid itemId)
    {
        ConversionWizardFileItem item = FindItem(itemId);
        if (item == null)
        {
            return;
        }

        try
        {
            ShellPathLaunch.OpenWithShell(item.SourcePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to open the file:\n" + item.SourcePath + "\n\n" + ex.Message,
                "Open Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static void TryRevealPath(string path, string actionTitle)
    {
        try
        {
            ShellPathLaunch.RevealInExplorer(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to reveal the path in Explorer:\n" + path + "\n\n" + ex.Message,
                actionTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unlike CancelSearch, this leaves the items and Phase as they are and stops only the
    /// background search and the timer.
    /// </summary>
    public void StopSearchForWindowClose()
    {
        if (Phase == PhaseKind.Searching)
        {
            RecordSearchCanceledIfNeeded(ConversionWizardSearchCancelReason.WindowClose);
            _searchService.Cancel();
            AbandonSearchUiWork();
            IsSearchPaused = false;
        }

        StopConversionTimeRefresh();
    }

    /// <summary>
    /// Bumping the revision before raising the notifications marks the queue getters as updated;
    /// the timer is also synced because conversions may have started or ended.
    /// </summary>
    public void RefreshQueuePresentation()
    {
        _queuePresentationRevision++;
        OnPropertyChanged(nameof(QueuedCount));
        OnPropertyChanged(nameof(ConvertingCount));
        OnPropertyChanged(nameof(IsQueuePaused));
        OnPropertyChanged(nameof(HasActiveConversionWork));
        OnPropertyChanged(nameof(QueueSummary));
        OnPropertyChanged(nameof(CanResumeSearch));
        OnPropertyChanged(nameof(ShowsConversionControls));
        SyncConversionTimeRefresh();
    }

    public ConversionWizardFileItem FindItem(Guid itemId) => _itemIndex.Find(itemId);

    /// <summary>
    /// Unknown ids are ignored, for example after a new search has cleared the items. Status is
    /// assigned before timing and output size are updated, because RefreshOutputSize reads
    /// item.Status.
    /// </summary>
    public void UpdateItemStatus(
        Guid itemId,
        ConversionWizardFileItem.StatusKind status,
        bool clearSelection = false,
        string errorText = null,
        string warningText = null)
    {
        ConversionWizardFileItem item = FindItem(itemId);
        if (item == null)
        {
            return;
        }

        if (status == ConversionWizardFileItem.StatusKind.Errored)
        {
            // Errored items get resolved error text. Warning text survives only on Converted,
            // where an empty warning is stored as null.
            item.LastErrorText = ConversionFailureLogFormatter.ResolveErrorText(errorText, statusCode: null);
            item.LastWarningText = null;
        }
        else if (status == ConversionWizardFileItem.StatusKind.Converted)
        {
            item.LastErrorText = null;
            item.LastWarningText = string.IsNullOrEmpty(warningText) ? null : warningText;
        }
        else
        {
            item.LastErrorText = null;
            item.LastWarningText = null;
        }

        item.Status = status;
        ApplyConversionTimingForStatus(item, status);
        RefreshOutputSize(item);
        if (clearSelection)
        {
            item.IsSelected = false;
        }

        SyncConversionTimeRefresh(status);
    }

    /// <summary>
    /// Non-converted items have no output size; converted items without an existing output file
    /// also get null.
    /// </summary>
    public void RefreshOutputSize(ConversionWizardFileItem item)
    {
        if (item == null)
        {
            return;
        }

        if (item.Status != ConversionWizardFileItem.StatusKind.Converted)
        {
            item.OutputSizeKB = null;
            return;
        }

        string destinationPath = ExistingDestinationPath(item);
        item.OutputSizeKB = string.IsNullOrEmpty(destinationPath)
            ? null
            : ConversionWizardFileSize.OutputPackageSizeKB(destinationPath);
    }

    /// <summary>
    /// Queued and Ready reset the timing, Converting starts it, and the three finished states stop
    /// it. Other statuses leave timing untouched.
    /// </summary>
    private static void ApplyConversionTimingForStatus(
        ConversionWizardFileItem item,
        ConversionWizardFileItem.StatusKind status)
    {
        switch (status)
        {
            case ConversionWizardFileItem.StatusKind.Queued:
            case ConversionWizardFileItem.StatusKind.Ready:
                item.ClearConversionTiming();
                break;
            case ConversionWizardFileItem.StatusKind.Converting:
                item.BeginConversionTiming();
                break;
            case ConversionWizardFileItem.StatusKind.Converted:
            case ConversionWizardFileItem.StatusKind.Errored:
            case ConversionWizardFileItem.StatusKind.Canceled:
                item.FinalizeConversionTiming();
                break;
        }
    }

    /// <summary>
    /// Scans every item and runs the timer only if something is converting.
    /// </summary>
    private void SyncConversionTimeRefresh()
    {
        if (Items.Any(i => i.Status == ConversionWizardFileItem.StatusKind.Converting))
        {
            EnsureConversionTimeRefreshRunning();
            return;
        }

        StopConversionTimeRefresh();
    }

    /// <summary>
    /// Starting requires no scan, and when the timer is already stopped, a non-converting status
    /// needs no scan either.
    /// </summary>
    private void SyncConversionTimeRefresh(ConversionWizardFileItem.StatusKind status)
    {
        if (status == ConversionWizardFileItem.StatusKind.Converting)
        {
            EnsureConversionTimeRefreshRunning();
            return;
        }

        if (_conversionTimeRefreshTimer == null)
        {
            return;
        }

        if (!Items.Any(i => i.Status == ConversionWizardFileItem.StatusKind.Converting))
        {
            StopConversionTimeRefresh();
        }
    }

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the tick handler can raise item notifications
    /// directly.
    /// </summary>
    private void EnsureConversionTimeRefreshRunning()
    {
        if (_conversionTimeRefreshTimer != null)
        {
            return;
        }

        _conversionTimeRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _conversionTimeRefreshTimer.Tick += ConversionTimeRefreshTimer_Tick;
        _conversionTimeRefreshTimer.Start();
    }

    /// <summary>
    /// Detaching the handler and nulling the field lets the next Ensure call create a fresh timer.
    /// </summary>
    private void StopConversionTimeRefresh()
    {
        if (_conversionTimeRefreshTimer == null)
        {
            return;
        }

        _conversionTimeRefreshTimer.Stop();
        _conversionTimeRefreshTimer.Tick -= ConversionTimeRefreshTimer_Tick;
        _conversionTimeRefreshTimer = null;
    }

    /// <summary>
    /// Notifies each converting item that its elapsed time changed, and stops the timer once no
    /// item is converting.
    /// </summary>
    private void ConversionTimeRefreshTimer_Tick(object sender, EventArgs e)
    {
        bool anyConverting = false;
        foreach (ConversionWizardFileItem item in Items)
        {
            if (item.Status == ConversionWizardFileItem.StatusKind.Converting)
            {
                anyConverting = true;
                item.NotifyConversionTimeChanged();
            }
        }

        if (!anyConverting)
        {
            StopConversionTimeRefresh();
        }
    }

    public string NextDestinationPath(ConversionWizardFileItem item) =>
        ConversionDestinationURL.Destination(item.SourcePath, DestinationOutputLocation(), "idml");

    /// <summary>
    /// With overwrite, the output directory is prepared first and the helper's "error" result
    /// becomes null. Without overwrite, the next destination path is used.
    /// </summary>
    public string ResolveDestinationPath(ConversionWizardFileItem item, bool overwrite)
    {
        if (overwrite)
        {
            var outputFolder = ConversionWizardOutputDirectoryHelper.PrepareOutputDirectory(
                item.SourcePath, DestinationOutputLocation(), overwrite: true);
            if (outputFolder == "error")
            {
                return null;
            }
            return ConversionDestinationURL.IdmlLeafPathInDirectory(outputFolder, item.SourcePath);
        }

        return NextDestinationPath(item);
    }

    public string ExistingDestinationPath(ConversionWizardFileItem item) =>
        ConversionDestinationURL.ExistingDestination(item.SourcePath, DestinationOutputLocation(), "idml");

    /// <summary>
    /// The session snapshot applies only during Searching or Results; otherwise the live settings
    /// are used.
    /// </summary>
    public ConversionDestinationURL.OutputLocation DestinationOutputLocation()
    {
        if (_sessionOutputLocation == null
            || Phase is not (PhaseKind.Searching or PhaseKind.Results))
        {
            return OutputLocationSettings.ToConversionDestination(string.Empty);
        }

        return OutputLocationSettings.ToConversionDestination(
            string.Empty,
            _sessionOutputLocation.DirectoryDestination,
            _sessionOutputLocation.UserSpecifiedDirectoryDestination);
    }

    /// <summary>
    /// Copies the live settings once at search start; this snapshot stays in place until a cancel
    /// or new search clears it.
    /// </summary>
    private void CaptureSessionOutputLocation()
    {
        xxCaldenixSE settings = OutputLocationSettings.GetSettings();
        _sessionOutputLocation = new SessionOutputLocation
        {
            DirectoryDestination = settings.DirectoryDestination,
            UserSpecifiedDirectoryDestination = settings.UserSpecifiedDirectoryDestination,
            DisplaySummary = OutputLocationSettings.GetDisplaySummary()
        };
        OnPropertyChanged(nameof(OutputLocationSummary));
    }

    private void ClearSessionOutputLocation()
    {
        _sessionOutputLocation = null;
        OnPropertyChanged(nameof(OutputLocationSummary));
    }

    /// <summary>
    /// Recomputes every overview value from Items in one pass and then raises all dependent
    /// notifications, including the footer.
    /// </summary>
    public void RebuildOverviewBreakdown()
    {
        ConversionWizardOverviewBreakdownResult breakdown =
            ConversionWizardOverviewBreakdown.Build(Items);
        _overviewTotalFileCount = breakdown.TotalFileCount;
        _overviewReadyFileCount = breakdown.ReadyFileCount;
        _overviewFormattedTotalFileCount =
            ConversionWizardOverviewFormatting.GroupedCount(breakdown.TotalFileCount);
        _overviewFileTypeBreakdown = breakdown.FileTypeBreakdown;
        _overviewStatusBreakdown = breakdown.StatusBreakdown;

        OnPropertyChanged(nameof(OverviewTotalFileCount));
        OnPropertyChanged(nameof(OverviewReadyFileCount));
        OnPropertyChanged(nameof(OverviewFormattedTotalFileCount));
        OnPropertyChanged(nameof(OverviewFileTypeBreakdown));
        OnPropertyChanged(nameof(OverviewStatusBreakdown));
        OnPropertyChanged(nameof(OverviewTotalFilesSecondaryLine));
        OnPropertyChanged(nameof(OverviewSummary));
        OnPropertyChanged(nameof(SummaryFooterText));
    }

    /// <summary>
    /// Elapsed time is measured from BeginSearch, or zero if no start time was recorded.
    /// </summary>
    private ConversionWizardSearchCompleteSummary BuildSearchCompleteSummary()
    {
        TimeSpan elapsed = _searchStartedAt == default
            ? TimeSpan.Zero
            : DateTime.Now - _searchStartedAt;
        return ConversionWizardSearchCompleteSummary.Build(
            Items,
            SearchProgress.ScannedCount,
            SelectedFilteredCount,
            elapsed,
            BuildSearchScopeLabel(),
            SearchProgress.CouldntValidateCount);
    }

    /// <summary>
    /// Builds, for example, "1 folder selected" for one folder and "3 folders selected" for three.
    /// </summary>
    private string BuildSearchScopeLabel()
    {
        if (_searchScopeChoice == ConversionWizardSearchScope.EntireSystem)
        {
            return "Entire system";
        }

        int folderCount = _specificSearchFolders.Count;
        return folderCount == 1
            ? "1 folder selected"
            : $"{folderCount} folders selected";
    }

    /// <summary>
    /// Counted live from Items on each access, unlike the cached overview counts.
    /// </summary>
    public string OverviewSummary
    {
        get
        {
            int total = Items.Count;
            int ready = Items.Count(i => i.Status == ConversionWizardFileItem.StatusKind.Ready);

            return $"Total: {total}  •  Ready: {ready}  •  Selected: {SelectedFilteredCount}";
        }
    }

    public void RefreshLicensePresentation()
    {
        OnPropertyChanged(nameof(ShowPreviewBanner));
    }

    /// <summary>
    /// After the activation prompt the license is checked again, so activating inside the prompt
    /// lets the conversion continue.
    /// </summary>
    private bool EnsureLicensedForConversion()
    {
        if (ApplicationLicenseHelper.IsLicensed())
        {
            return true;
        }

        ApplicationLicenseHelper.RequireLicenseOrShowActivation("convert");
        RefreshLicensePresentation();
        return ApplicationLicenseHelper.IsLicensed();
    }

    /// <summary>
    /// The index is cleared with Items so that items found again in a later search are not rejected
    /// as duplicates.
    /// </summary>
    private void ClearResultItems()
    {
        _itemIndex.Clear();
        Items.Clear();
    }

    private ConversionWizardFileItem.StatusKind? SelectedStatusFilter() => _statusFilter switch
    {
        StatusFilterKind.All => null,
        StatusFilterKind.Ready => ConversionWizardFileItem.StatusKind.Ready,
        StatusFilterKind.Queued => ConversionWizardFileItem.StatusKind.Queued,
        StatusFilterKind.Converting => ConversionWizardFileItem.StatusKind.Converting,
        StatusFilterKind.Converted => ConversionWizardFileItem.StatusKind.Converted,
        StatusFilterKind.Canceled => ConversionWizardFileItem.StatusKind.Canceled,
        StatusFilterKind.Errored => ConversionWizardFileItem.StatusKind.Errored,
        _ => null
    };

    /// <summary>
    /// The view's filter callback; objects that are not file items never show.
    /// </summary>
    private bool FilterResultItem(object candidate)
    {
        if (candidate is not ConversionWizardFileItem item)
        {
            return false;
        }

        return ConversionWizardResultsFilter.IsVisible(item, _textFilter, SelectedStatusFilter());
    }

    /// <summary>
    /// Increments the generation and discards all buffered search output under the lock, returning
    /// the new generation for BeginSearch to hand to its callbacks.
    /// </summary>
    private int AbandonSearchUiWork()
    {
        lock (_searchUiLock)
        {
            _searchGeneration++;
            _pendingSearchMatches.Clear();
            _latestSearchProgress = null;
            _finishSearchRequested = false;
            _searchDrainScheduled = false;
            _lastSearchUiUtc = DateTime.MinValue;
            return _searchGeneration;
        }
    }

    /// <summary>
    /// Copies the fields before taking the lock, so later changes to the object the service passed
    /// in do not alter the stored snapshot. A null report is ignored.
    /// </summary>
    private void QueueSearchProgress(int generation, ConversionWizardSearchService.Progress progress)
    {
        if (progress == null)
        {
            return;
        }

        var snapshot = new ConversionWizardSearchService.Progress
        {
            ScannedCount = progress.ScannedCount,
            MatchCount = progress.MatchCount,
            CouldntValidateCount = progress.CouldntValidateCount,
            CurrentPath = progress.CurrentPath
        };

        lock (_searchUiLock)
        {
            if (generation != _searchGeneration)
            {
                return;
            }

            _latestSearchProgress = snapshot;
            ScheduleSearchDrain();
        }
    }

    /// <summary>
    /// Buffers the match for the next drain; null items and stale generations are dropped.
    /// </summary>
    private void QueueSearchMatch(int generation, ConversionWizardFileItem item)
    {
        if (item == null)
        {
            return;
        }

        lock (_searchUiLock)
        {
            if (generation != _searchGeneration)
            {
                return;
            }

            _pendingSearchMatches.Add(item);
            ScheduleSearchDrain();
        }
    }

    /// <summary>
    /// Only marks the search finished. The drain completes it once every buffered match has been
    /// appended.
    /// </summary>
    private void QueueSearchFinish(int generation)
    {
        lock (_searchUiLock)
        {
            if (generation != _searchGeneration)
            {
                return;
            }

            _finishSearchRequested = true;
            ScheduleSearchDrain();
        }
    }

    /// <summary>
    /// Called only while holding the search lock. The flag keeps at most one drain queued, and that
    /// drain captures the generation current at scheduling time.
    /// </summary>
    private void ScheduleSearchDrain()
    {
        if (_searchDrainScheduled)
        {
            return;
        }

        _searchDrainScheduled = true;
        int generation = _searchGeneration;
        Application.Current.Dispatcher.BeginInvoke(new Action(() => DrainSearchUi(generation)));
    }

    /// <summary>
    /// Each pass appends at most one batch and may refresh progress. It finalizes only when finish
    /// was requested and nothing is left. With 1,000 matches and finish requested, the first two
    /// passes take 400 each and reschedule, and the third takes 200 and then completes the search.
    /// </summary>
    private void DrainSearchUi(int generation)
    {
        List<ConversionWizardFileItem> batch = null;
        bool finalize;
        bool refreshProgress;
        ConversionWizardSearchService.Progress snapshot;

        lock (_searchUiLock)
        {
            // Clearing the flag first lets callbacks that arrive during this pass schedule another
            // drain.
            _searchDrainScheduled = false;
            if (generation != _searchGeneration)
            {
                return;
            }

            // Output that arrives after the phase has left Searching is discarded rather than
            // appended to the results.
            if (Phase != PhaseKind.Searching)
            {
                _pendingSearchMatches.Clear();
                _finishSearchRequested = false;
                return;
            }

            int toTake = Math.Min(SearchMatchBatchSize, _pendingSearchMatches.Count);
            if (toTake > 0)
            {
                batch = _pendingSearchMatches.GetRange(0, toTake);
                _pendingSearchMatches.RemoveRange(0, toTake);
            }

            finalize = _finishSearchRequested && _pendingSearchMatches.Count == 0;
            refreshProgress = finalize ||
                              (DateTime.UtcNow - _lastSearchUiUtc).TotalMilliseconds >= SearchUiThrottleMs;
            if (refreshProgress)
            {
                _lastSearchUiUtc = DateTime.UtcNow;
                snapshot = _latestSearchProgress;
            }
            else
            {
                snapshot = null;
            }

            // Reschedules itself while matches remain or finish is pending, so the rest of a burst
            // is appended without waiting for another callback.
            if (!finalize && (_pendingSearchMatches.Count > 0 || _finishSearchRequested))
            {
                ScheduleSearchDrain();
            }
        }

        // Items are appended outside the lock, so search callbacks are not blocked while the
        // collection notifies the view.
        if (batch != null)
        {
            foreach (ConversionWizardFileItem item in batch)
            {
                AppendItem(item);
            }
        }

        if (refreshProgress)
        {
            if (snapshot != null)
            {
                // Written to the field directly, with the notifications raised here, because the
                // setter only adds the footer notification.
                _searchProgress = snapshot;
                OnPropertyChanged(nameof(SearchProgress));
                OnPropertyChanged(nameof(SummaryFooterText));
                OnPropertyChanged(nameof(OverviewTotalFilesSecondaryLine));
            }

            RebuildOverviewBreakdown();
        }

        if (finalize)
        {
            FinishSearchOnUi(generation);
        }
    }

    /// <summary>
    /// Checks the generation and phase again so a completion from a search that was cancelled
    /// meanwhile is ignored.
    /// </summary>
    private void FinishSearchOnUi(int generation)
    {
        if (generation != _searchGeneration || Phase != PhaseKind.Searching)
        {
            return;
        }

        ConversionWizardAnalytics.RecordSearchComplete(
            _searchAnalyticsConfiguration,
            _searchSessionId,
            Items.Count,
            SearchProgress.ScannedCount);
        ClearSearchAnalyticsSession();
        Phase = PhaseKind.Results;
        SearchCompleted?.Invoke(this, BuildSearchCompleteSummary());
    }

    /// <summary>
    /// Duplicate ids are skipped, so each item appears in Items at most once.
    /// </summary>
    private void AppendItem(ConversionWizardFileItem item)
    {
        if (!_itemIndex.TryAdd(item))
        {
            return;
        }

        Items.Add(item);
    }

    private ConversionWizardAnalytics.SearchConfiguration MakeSearchAnalyticsConfiguration() =>
        new ConversionWizardAnalytics.SearchConfiguration
        {
            DocumentTypes = _selectedSearchDocumentTypes,
            ExportType = "idml",
            SearchScope = _searchScopeChoice,
            FolderCount = _searchScopeChoice == ConversionWizardSearchScope.SelectedFolders
                ? _specificSearchFolders.Count
                : null,
            IgnoreWizardOutputs = _ignoreWizardCreatedOutputs
        };

    /// <summary>
    /// Reports only during Searching with an active analytics session; clearing the session
    /// afterwards prevents a second report for the same search.
    /// </summary>
    private void RecordSearchCanceledIfNeeded(ConversionWizardSearchCancelReason reason)
    {
        if (Phase != PhaseKind.Searching || _searchSessionId == null || _searchAnalyticsConfiguration == null)
        {
            return;
        }

        ConversionWizardAnalytics.RecordSearchCanceled(
            _searchAnalyticsConfiguration,
            _searchSessionId,
            Items.Count,
            SearchProgress.ScannedCount,
            reason);
        ClearSearchAnalyticsSession();
    }

    private void ClearSearchAnalyticsSession()
    {
        _searchSessionId = null;
        _searchAnalyticsConfiguration = null;
    }
}
