/*
 * Shows one page of at most ten issues at a time. Each page is fetched through the sync service's
 * issue controller, using an OData endpoint built from the saved filter, the keyword, the owner
 * choice and the page offset. Changing the owner or keyword restarts at the first page, and
 * repeated wheel events at the list's bottom or top move the offset one page forward or back. The
 * saved issue filter is loaded once at construction, before the first fetch, and issue updates
 * from the sync service trigger a refetch. Each new list is handed to the parent page so its
 * source paths are recorded, and creation, filter, detail and selection requests go to the parent
 * page or the main view model.
 */
using Cyritor.Commands;
using Cyritor.Events;
using Cyritor.Models;
using Cyritor.Services;
using Cyritor.Helper;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Filters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyritor.ViewModels;

public class IssueListViewModel : BaseViewModel
{
    /// <summary>
    /// Page size: every request asks for this many issues, and the offset always moves by this
    /// amount.
    /// </summary>
    private const int TOP = 10;
    private readonly IssuePageViewModel m_parent;
    private readonly SyncService m_syncService;

    private string m_owner;
    private ObservableCollection<Models.Issue> m_issueList;
    private bool m_canCreate;
    private string m_keyword;
    private int m_skip;
    /// <summary>
    /// Count of consecutive wheel events at an edge of the list: positive at the bottom, negative
    /// at the top.
    /// </summary>
    private int m_wheelCount;
    /// <summary>
    /// Set when a page change starts and cleared when its response arrives, so wheel events during
    /// a fetch are ignored.
    /// </summary>
    private bool m_isLoading;
    /// <summary>
    /// Captured on the first ListenScrollEvent call; until then a fetched page does not scroll.
    /// </summary>
    private ScrollViewer m_scrollViewer;
    private ViewpointBasisOption m_selectedViewpointBasis;
    private ViewpointVisualModeOption m_selectedViewpointVisualModeOption;

    public IReadOnlyList<string> Owners { get; private set; }
    public IReadOnlyList<ViewpointBasisOption> ViewpointBasisOptions { get; }
    public IReadOnlyList<ViewpointVisualModeOption> ViewpointVisualModeOptions { get; }
    public ICommand NewIssueCommand { get; }
    public ICommand FilterCommand { get; }
    public ICommand DetailIssueCommand { get; }
    public ICommand SelectItemCommand { get; }

    public IssueFilterSettingsDto IssueFilterDto { get; set; }
    public string QueryId { get; set; }
    

    /// <summary>
    /// Eintrag, der momentan in der Listansicht ausgewählt ist.
    /// </summary>
    public ViewpointBasisOption SelectedViewpointBasis
    {
        get => m_selectedViewpointBasis;
        set
        {
            // Compared by reference, so reselecting the same option object neither raises a change
            // nor calls the main view model again.
            if (m_selectedViewpointBasis != value)
            {
                m_selectedViewpointBasis = value;
                OnPropertyChanged(nameof(SelectedViewpointBasis));
                // The constructor's initial assignment also reaches this line, so the main view
                // model gets the first option as soon as this view model is built.
                CyritorViewModel.AppMain.SetViewpointBasisOption(m_selectedViewpointBasis.Value);
            }
        }
    }
    
    /// <summary>
    /// Eintrag, der momentan in der Listansicht ausgewählt ist.
    /// </summary>
    public ViewpointVisualModeOption SelectedViewpointVisualMode
    {
        get => m_selectedViewpointVisualModeOption;
        set
        {
            if (m_selectedViewpointVisualModeOption != value)
            {
                m_selectedViewpointVisualModeOption = value;
                OnPropertyChanged(nameof(SelectedViewpointVisualMode));
                CyritorViewModel.AppMain.SetViewpointVisualMode(m_selectedViewpointVisualModeOption.Value);
            }
        }
    }
    
    /// <summary>
    /// 再描画を呼び発行するため、ビューのアイテムソースをObservableCollectionにして
    /// </summary>
    public ObservableCollection<Models.Issue> IssueList
    {
        get => m_issueList;
        private set
        {
            m_issueList = value;
            // The issue sources of every assigned list are merged into the parent's path set,
            // which the filter scene later receives.
            m_parent.AddSources(value.Select(i => i.Source)); // ダイアログ呼び出し時の参考元の履歴
            OnPropertyChanged();
        }
    }

    public string Owner
    {
        get => m_owner;
        set
        {
            m_owner = value;
            // GetLatestIssues resets the offset to zero, so a new owner, like a new keyword,
            // always shows the first page.
            GetLatestIssues();
            OnPropertyChanged();
        }
    }

    public bool CanCreate
    {
        get => m_canCreate;
        private set
        {
            m_canCreate = value;
            OnPropertyChanged();
        }
    }

    public string KeyWord
    {
        get => m_keyword;
        set
        {
            m_keyword = value;
            GetLatestIssues();
            OnPropertyChanged();
        }
    }

    public int Skip
    {
        get => m_skip;
        private set
        {
            // Going back to a smaller offset lands at the bottom of the earlier page, and going
            // forward lands at the top; for example, 20 to 10 gives Bottom.
            var pos = m_skip > value ? ScrollPosition.Bottom : ScrollPosition.Top;
            m_skip = value;
            // The setter fetches by itself, so other methods write m_skip directly when they must
            // not start a request.
            GetIssuesAsync(pos);
        }
    }

    public IssueListViewModel(IssuePageViewModel parent)
    {
        m_parent = parent;
        m_syncService = parent.SyncService;
        NewIssueCommand = new RelayCommand<object>(CreateIssue);
        FilterCommand = new RelayCommand<object>(GotoFilterScene);
        DetailIssueCommand = new RelayCommand<Models.Issue>(GotoDetailScene);
        SelectItemCommand = new RelayCommand<Models.Issue>(OnSelectIssue);
        Owners = GetOwnersString();
        // Written to the field so the constructor does not start a fetch; the first fetch comes
        // from GetInitialIssuesAsync.
        m_owner = CyritorViewModel.LanguageResource["All"] as string;
        CanCreate = parent.IsActionAllowed(RoleAction.CreateIssue);
        
        ViewpointBasisOptions = new List<ViewpointBasisOption>
        {
            new() { Value = ViewpointBasis.ProjectBasePoint, DisplayName = CyritorViewModel.LanguageResource["ProjectBasePoint"] as string },
            new() { Value = ViewpointBasis.SharedCoordinates, DisplayName = CyritorViewModel.LanguageResource["SharedCoordinates"] as string },
        };
        SelectedViewpointBasis = ViewpointBasisOptions[0];
        
        ViewpointVisualModeOptions = new List<ViewpointVisualModeOption>
        {
            new() { Value = ViewpointVisualMode.Position, DisplayName = CyritorViewModel.LanguageResource["ViewpointVisualModePosition"] as string },
            new() { Value = ViewpointVisualMode.PositionAndState, DisplayName = CyritorViewModel.LanguageResource["ViewpointVisualModePositionAndState"] as string }
        };
        SelectedViewpointVisualMode = ViewpointVisualModeOptions[0];
        
        m_syncService.IssueUpdated += OnIssueUpdated;
        GetInitialIssuesAsync();
    }

    /// <summary>
    /// With isMouseDown true while already at the bottom of a scrollable list, the count rises.
    /// With it false at the top while past the first page, the count falls, and any other event
    /// resets it. For example, six events at the bottom with Skip 0 set Skip to 10 and fetch the
    /// next ten issues.
    /// </summary>
    public void ListenScrollEvent(bool isMouseDown, ScrollViewer sw)
    {
        if (m_scrollViewer == null)
        {
            m_scrollViewer = sw;
        }

        if (m_isLoading) return;

        // Requiring ScrollableHeight above zero keeps a list that fits without scrolling from
        // paging forward.
        if (isMouseDown
            && m_scrollViewer.VerticalOffset == m_scrollViewer.ScrollableHeight
            && m_scrollViewer.ScrollableHeight > 0)
        {
            m_wheelCount++;
        }
        else if (!isMouseDown && m_scrollViewer.VerticalOffset == 0 && Skip >= TOP)
        {
            m_wheelCount--;
        }
        else
        {
            m_wheelCount = 0;
        }

        // More than five means six in a row; the count restarts at zero, so the next page change
        // needs six more.
        if (m_wheelCount > 5)
        {
            m_isLoading = true;
            m_wheelCount = 0;
            Skip += TOP;
        }
        else if (m_wheelCount < -5)
        {
            m_isLoading = true;
            m_wheelCount = 0;
            Skip -= TOP;
        }
    }
    
    /// <summary>
    /// async void, so callers cannot await it; the continuation runs on the UI thread so IssueList
    /// and the scroll viewer can be touched.
    /// </summary>
    public async void GetIssuesAsync(ScrollPosition pos = ScrollPosition.Top)
    {
        // The continuation runs on the synchronization context current at the call, so this is
        // expected to be called from the UI thread.
        await m_syncService.IssueController.GetIssuesByODataAsync(GetQueryEndpoint())
            .ContinueWith(r =>
            {
                // Cleared before any outcome check, so a failed or empty response still lets
                // scrolling request pages again.
                m_isLoading = false;
                // A failed request is logged and the current list stays shown.
                if (r.IsFaulted)
                {
                    Log.Error(r.Exception.ToString());
                    return;
                }

                // An empty page past the first means the offset ran past the end. m_skip steps
                // back one page without refetching, so the previous list stays; for example, Skip
                // 20 returning nothing sets m_skip back to 10.
                if (!r.Result.Any() && Skip > 0)
                {
                    m_skip -= TOP;
                    return;
                }

                IssueList = new ObservableCollection<Models.Issue>(r.Result);
                
                if (m_scrollViewer == null) return;
                if (pos == ScrollPosition.Top) m_scrollViewer.ScrollToTop();
                else if (pos == ScrollPosition.Bottom) m_scrollViewer.ScrollToBottom();
            }, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
    }

    private async void GetInitialIssuesAsync()
    {
        // The filter must be loaded before the first fetch so the first page already applies the
        // user's saved filter.
        await GetIssueFilterDtoAsync().ContinueWith(r =>
        {
            IssueFilterDto = r.Result;
            GetIssuesAsync();
        }, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
    }

    private void GetLatestIssues()
    {
        // Written to the field rather than Skip so that only the fetch below runs.
        m_skip = 0;
        GetIssuesAsync();
    }

    private async Task<IssueFilterSettingsDto> GetIssueFilterDtoAsync()
    {
        string endpoint = "query-filter";
        // Takes the first saved query filter of issue type that was created by the current
        // collaborator and has the issue filter view model's name.
        var queryFilterDto = (await m_syncService.IssueController
                .GetDtoByEndpointAsync<IReadOnlyList<QueryFilterDto>>(endpoint)
                .ConfigureAwait(false))
            .FirstOrDefault(q => q.Type == QueryFilterType.Issue
                && q.CreatorId == m_syncService.CurrentCollaborator.Id
                && q.Name == IssueFilterViewModel.ISSUEFILTERNAME);
       
        if (queryFilterDto != null)
        {
            QueryId = queryFilterDto.Id;
            // A match without UI settings still sets QueryId but yields a null filter.
            return queryFilterDto.UiFilterSettings?.IssueFilter;
        }

        // With no match, QueryId is empty and the filter is null, which the initial fetch passes
        // on as is.
        QueryId = string.Empty;
        return null;
    }

    private string GetQueryEndpoint()
    {
        // Any owner other than the localized "All" text, i.e. the "Personal" entry, restricts
        // results to issues created by the current collaborator; otherwise the creator is empty.
        bool isOwner = Owner != (string)CyritorViewModel.LanguageResource["All"];
        var creator = isOwner ? m_syncService.CurrentCollaborator.Id : string.Empty;
        return ODataHelper.GetEndpointForIssue(IssueFilterDto, KeyWord, TOP, Skip, creator);
    }

    private void OnIssueUpdated(object sender, UpdateIssueEventArgs e)
    {
        // Created or updated issues restart at the first page; other operation types keep the
        // current offset.
        if (e.OperationType == Shared.Enums.Sync.OperationType.Create
            || e.OperationType == Shared.Enums.Sync.OperationType.Update)
        {
            m_skip = 0;
        }

        SyncIssues();
    }

    private async void SyncIssues()
    {
        // Unlike GetIssuesAsync, this neither clears m_isLoading nor scrolls, and an empty result
        // replaces the list as is.
        var issues = await m_syncService.IssueController.GetIssuesByODataAsync(GetQueryEndpoint()).ConfigureAwait(false);
        IssueList = new ObservableCollection<Models.Issue>(issues);
    }
    
    private List<string> GetOwnersString()
    {
        // "All" comes first and is the default owner that the constructor assigns.
        var all = CyritorViewModel.LanguageResource["All"] as string;
        var personal = CyritorViewModel.LanguageResource["Personal"] as string;
        return new List<string> { all, personal };
    }

    #region Command
    private void CreateIssue(object obj)
    {
        CyritorViewModel.AppMain.OpenIssueWindow(null, m_parent);
    }

    private void GotoDetailScene(Models.Issue selectedIssue)
    {
        m_parent.OpenIssueDetailScene(selectedIssue);
    }

    private void GotoFilterScene(object obj)
    {
        m_parent.OpenIssueFilterScene();
    }
    
    /// <summary>
    /// 指摘事項のリストからある指摘事項を選択時に、選択した指摘事項に関れれした部分が属性付きで色違いで表示して
    /// </summary>
    /// <param name="selectedIssue">指摘事項のリストから選択した指摘事項</param>
    private void OnSelectIssue(Models.Issue selectedIssue)
    {
        if(selectedIssue is null) return;
        
        // A null selection is ignored, and highlighting happens only when the issue has at least
        // one component.
        var components = selectedIssue.Components.Select(c => c.IfcGuid).ToList();
        if(components.Any())
            CyritorViewModel.AppMain.HighlightComponents(components);
    }
    #endregion
}

/// <summary>
/// Pairs a viewpoint basis value with its localized display text for the options list.
/// </summary>
public class ViewpointBasisOption
{
    public ViewpointBasis Value { get; set; }
    public string DisplayName { get; set; }
}

/// <summary>
/// Pairs a viewpoint visual mode value with its localized display text.
/// </summary>
public class ViewpointVisualModeOption
{
    public ViewpointVisualMode Value { get; set; }
    public string DisplayName { get; set; }
}
