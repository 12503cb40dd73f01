/*
 * Backs a WPF view of one issue: its status, assignees, reviewer, work phase, discipline, building
 * and floor labels, comments, history, linked documents and emails, parent and sub tasks, and
 * viewpoints. The constructor stores its services, wires the commands and subscribes to the sync
 * service's IssueUpdated event. It then fills the view properties through SetViewItem, which
 * starts the fire-and-forget CompleteIssueDataAsync, builds the status list, computes the enabled
 * flags and fetches the viewpoints. An Update event for this issue fetches the issue again and
 * repeats SetViewItem and the viewpoint fetch. Choosing a different Status is pushed to the parent
 * page, and Dispose must be called to drop the event subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyritor.Commands;
using Cyritor.Events;
using Cyritor.Helper;
using Cyritor.Models;
using Cyritor.Services;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Enums.Sync;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.IssueLogEntryDtos;
using Cyritor.Shared.PersistDto;

using Microsoft.Win32;

namespace Cyritor.ViewModels;

public class IssueDetailViewModel :
     BaseViewModel
{
    /// <summary>
    /// Used for comment posting and document downloads. Issue, comment, log, document and viewpoint
    /// reads go through the sync service's IssueController instead.
    /// </summary>
    private readonly IApiService m_apiService;
    private readonly SyncService m_syncService;
    /// <summary>
    /// The parent page supplies role checks (IsActionAllowed), lookup lists, the project's users
    /// and emails, status updates, and navigation to other issues.
    /// </summary>
    private readonly IssuePageViewModel m_parent;
    private readonly UserDto m_currentUser;
    /// <summary>
    /// The collaborator id is compared with the issue's author, reviewer and assignee ids to decide
    /// which role permissions apply.
    /// </summary>
    private readonly CollaboratorDto m_currentCollaborator;

    /// <summary>
    /// Starts true, so the comment list and its title are shown first. SwitchListData flips it.
    /// </summary>
    private bool m_isComment = true;
    private Issue m_issue;
    private ObservableCollection<CommentDto> m_comments;
    private string? m_status;
    private List<string> m_assignedUsers;
    private string? m_reviewer;
    private Viewpoint? m_selectedViewpoint;
    private bool m_statusEnabled;
    private bool m_editEnabled;
    private bool m_commentEnabled;
    private List<string>? m_disciplines;
    private List<string>? m_buildings;
    private List<string>? m_floors;
    private ObservableCollection<IssueHistory> m_histories;
    private List<DocumentVersionDto> m_documents = new();
    private List<InboxEmailDto> m_emails = new();
    private string m_listTitle;
    private string m_commentText;
    private string? m_workPhase;
    /// <summary>
    /// Holds the result of fetching the parent id. It is a list because GetIssuesAsync returns one.
    /// </summary>
    private IReadOnlyList<Issue> m_mainTask;
    private IReadOnlyList<Issue> m_subTasks;
    /// <summary>
    /// Created in the constructor after SetViewItem has already started the data load.
    /// GetIssueHistories uses it to turn log entries into history rows.
    /// </summary>
    private IssueLogContentHelper m_issueLogHelper;
    private ObservableCollection<Viewpoint>? m_viewpoints;

    public string[] IssueStatuses { get; private set; }
    public ICommand EditIssueCommand { get; }
    public ICommand SendCommentCommand { get; }
    public ICommand SelectItemCommand { get; }
    public ICommand SwitchCommentCommand { get; }
    public ICommand SwitchHistoryCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand OpenTaskCommand { get; }

    public Issue Issue
    {
        get => m_issue;
        private set
        {
            m_issue = value;
            OnPropertyChanged(nameof(Issue));
        }
    }

    public ObservableCollection<CommentDto> Comments
    {
        get => m_comments;
        private set
        {
            m_comments = value;
            OnPropertyChanged(nameof(Comments));
        }
    }

    /// <summary>
    /// Holds the status name chosen in the view, while Issue.Status keeps the issue's stored
    /// status. Setting a name that differs from the stored one recomputes the enabled flags and
    /// asks the parent to update the issue. For example, with a stored status of Open, picking
    /// Closed disables editing and sends the Closed id. SetViewItem assigns the stored name itself,
    /// so no update is sent then.
    /// </summary>
    public string? Status
    {
        get => m_status;
        set
        {
            m_status = value;
            SetControlEnabled();
            if (Issue.Status?.Name != m_status)
            {
                // GetStatusId yields null when no known status has this name.
                m_parent.UpdateStatus(Issue, GetStatusId(m_status));
            }

            OnPropertyChanged(nameof(Status));
        }
    }

    public List<string> AssignedUsers
    {
        get => m_assignedUsers;
        private set
        {
            m_assignedUsers = value;
            OnPropertyChanged(nameof(AssignedUsers));
        }
    }

    public string? Reviewer
    {
        get => m_reviewer;
        private set
        {
            m_reviewer = value;
            OnPropertyChanged(nameof(Reviewer));
        }
    }

    public Viewpoint? SelectedViewpoint
    {
        get => m_selectedViewpoint;
        // Assigning a viewpoint also shows it through OnSelectViewpoint, so the view follows the
        // selection.
        set
        {
            m_selectedViewpoint = value;
            OnSelectViewpoint(value);
            OnPropertyChanged(nameof(SelectedViewpoint));
        }
    }

    public bool StatusEnabled
    {
        get => m_statusEnabled;
        private set
        {
            m_statusEnabled = value;
            OnPropertyChanged(nameof(StatusEnabled));
        }
    }

    public bool EditEnabled
    {
        get => m_editEnabled;
        private set
        {
            m_editEnabled = value;
            OnPropertyChanged(nameof(EditEnabled));
        }
    }

    public bool CommentEnabled
    {
        get => m_commentEnabled;
        private set
        {
            m_commentEnabled = value;
            OnPropertyChanged(nameof(CommentEnabled));
        }
    }

    public List<string>? Disciplines
    {
        get => m_disciplines;
        private set
        {
            m_disciplines = value;
            OnPropertyChanged(nameof(Disciplines));
        }
    }

    public List<string>? Buildings
    {
        get => m_buildings;
        private set
        {
            m_buildings = value;
            OnPropertyChanged(nameof(Buildings));
        }
    }

    public List<string>? Floors
    {
        get => m_floors;
        private set
        {
            m_floors = value;
            OnPropertyChanged(nameof(Floors));
        }
    }

    public bool IsComment
    {
        get => m_isComment;
        private set 
        {
            m_isComment = value;
            OnPropertyChanged(nameof(IsComment));
        }
    }

    public ObservableCollection<IssueHistory> Histories
    {
        get => m_histories;
        private set
        {
            m_histories = value;
            OnPropertyChanged(nameof(Histories));
        }
    }

    public string ListTitle
    {
        get => m_listTitle;
        private set
        {
            m_listTitle = value;
            OnPropertyChanged(nameof(ListTitle));
        }
    }

    public string? CommentText
    {
        get => m_commentText;
        set
        {
            m_commentText = value;
            OnPropertyChanged(nameof(CommentText));
        }
    }

    public string? WorkPhase
    {
        get => m_workPhase;
        private set
        {
            m_workPhase = value;
            OnPropertyChanged(nameof(WorkPhase));
        }
    }

    public List<DocumentVersionDto> Documents
    {
        get => m_documents;
        private set
        {
            m_documents = value;
            OnPropertyChanged(nameof(Documents));
        }
    }

    public List<InboxEmailDto> Emails
    {
        get => m_emails;
        private set
        {
            m_emails = value;
            OnPropertyChanged(nameof(Emails));
        }
    }

    public IReadOnlyList<Issue>? MainTask
    {
        get => m_mainTask;
        private set
        {
            m_mainTask = value;
            OnPropertyChanged(nameof(MainTask));
        }
    }

    public IReadOnlyList<Issue>? SubTasks
    {
        get => m_subTasks;
        private set
        {
            m_subTasks = value;
            OnPropertyChanged(nameof(SubTasks));
        }
    }

    public ObservableCollection<Viewpoint>? Viewpoints
    {
        get => m_viewpoints;
        private set
        {
            m_viewpoints = value;
            OnPropertyChanged(nameof(Viewpoints));
        }
    }

    public IssueDetailViewModel(
         IssuePageViewModel parent,
         IApiService apiService,
         Issue issue, UserDto currentUser,
         CollaboratorDto currentCollaborator)
    {
        m_parent = parent;
        m_syncService = parent.SyncService;
        m_apiService = apiService;
        m_currentUser = currentUser;
        m_currentCollaborator = currentCollaborator;
        Issue = issue;

        // Component names are registered before any view property is filled.
        CyritorViewModel.AppMain.SetComponentNames(Issue.Components);

        EditIssueCommand = new RelayCommand<object>(EditIssue);
        SendCommentCommand = new RelayCommand<string>(SendComment);
        SelectItemCommand = new RelayCommand<Viewpoint>(OnSelectViewpoint);
        SwitchCommentCommand = new RelayCommand<object>(OnSwitchComment);
        SwitchHistoryCommand = new RelayCommand<object>(OnSwitchHistory);
        DownloadCommand = new RelayCommand<DocumentVersionDto>(OnDownloadDoc);
        OpenTaskCommand = new RelayCommand<Issue>(OnOpenTask);

        ListTitle = CyritorViewModel.LanguageResource["Comments"] as string;
        m_syncService.IssueUpdated += OnIssueUpdated;
        // SetViewItem runs before SetIssueStatuses and SetControlEnabled, so the Status setter it
        // triggers computes the enabled flags first. The explicit call below covers an issue that
        // has no status.
        SetViewItem();
        SetIssueStatuses();
        SetControlEnabled();
        m_issueLogHelper = new(m_parent, this);
        // Not awaited, so the constructor returns before the viewpoints arrive.
        RetrieveViewpointsAsync();
    }

    /// <summary>
    /// The issue's viewpoint ids are resolved and stored on the Issue as well as in Viewpoints. On
    /// construction the first viewpoint is selected, which also shows it. After an update, false is
    /// passed so the view is not moved to a viewpoint again.
    /// </summary>
    private async void RetrieveViewpointsAsync(bool selectFirst = true)
    {
        Issue.Viewpoints = await m_syncService.IssueController.GetViewpointsAsync(Issue.ViewpointIds.ToArray()).ConfigureAwait(false);
        Viewpoints = new ObservableCollection<Viewpoint>(Issue.Viewpoints);
        if (selectFirst)
        {
            // FirstOrDefault yields null for an issue without viewpoints, and the selection
            // handler ignores null.
            SelectedViewpoint = Viewpoints.FirstOrDefault();
        }
    }

    private async void OnDownloadDoc(DocumentVersionDto? dto)
    {
        if (dto is not null)
        {
            SaveFileDialog dlg = new() { FileName = dto.Name };
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                try
                {
                    // The dialog comes first, so cancelling makes no network call. A failed download
                    // or write is logged.
                    using Stream stream = await m_apiService.PostDocumentVersionStreamAsync(new[] { dto.Id });
                    await SaveDocument(stream, dlg.FileName);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Selecting the issue already shown does nothing. Any other parent or sub task is opened
    /// through the parent page.
    /// </summary>
    private void OnOpenTask(Issue task)
    {
        if (Issue.IssueId != task.IssueId)
        {
            m_parent.OpenIssueDetailScene(task);
        }
    }

    /// <summary>
    /// File.Create replaces an existing file of that name, and the whole response stream is copied
    /// into it.
    /// </summary>
    private async Task SaveDocument(Stream source, string fileName)
    {
        using FileStream stream = File.Create(fileName);
        await source.CopyToAsync(stream);
    }

    private void OnSwitchComment(object? obj)
    {
        SwitchListData(true);
    }

    private void OnSwitchHistory(object? obj)
    {
        SwitchListData(false);
    }

    /// <summary>
    /// The title comes from the language resource. The "as string" cast gives null when the entry
    /// is missing or is not a string.
    /// </summary>
    private void SwitchListData(bool isComment)
    {
        IsComment = isComment;
        ListTitle = (isComment) ?
            CyritorViewModel.LanguageResource["Comments"] as string :
            CyritorViewModel.LanguageResource["Histories"] as string;
    }

    /// <summary>
    /// This is subscribed in the constructor and released by Dispose. Only Update events that
    /// include this issue's id cause a reload.
    /// </summary>
    private async void OnIssueUpdated(object? sender, UpdateIssueEventArgs e)
    {      
        if (e.OperationType != OperationType.Update)
        {
            return;
        }
       
        var ids = e.IssueIds;
        if (ids == null || !ids.Any() || !ids.Contains(Issue.IssueId))
        {
            return;
        }
                 
        // The controller returns the requested issue as element zero. A failed fetch is logged, and
        // a fetch without the issue changes nothing.
        IReadOnlyList<Issue> entries;
        try
        {
            entries = await m_syncService.IssueController.GetIssuesAsync(new[] { Issue.IssueId }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            return;
        }

        if (!entries.Any())
        {
            return;
        }
        // Component names are set from the fetched issue before it replaces Issue, in the same
        // order as the constructor uses.
        Issue issue = entries[0];

        CyritorViewModel.AppMain.SetComponentNames(issue.Components);
        Issue = entries[0];
        // IssueStatuses is only built in the constructor, so the status list is not rebuilt here.
        // The enabled flags are recomputed through the Status setter only when the fetched issue
        // has a status.
        SetViewItem();
        RetrieveViewpointsAsync(false);
    }

    /// <summary>
    /// Without this call the sync service keeps a reference to this instance and keeps reloading it
    /// on updates.
    /// </summary>
    public void Dispose()
    {
        m_syncService.IssueUpdated -= OnIssueUpdated;
    }

    private void SetControlEnabled()
    {
        StatusEnabled = CanEditIssueStatus();
        EditEnabled = CanEditIssue();
        CommentEnabled = CanSendComment();
    }

    /// <summary>
    /// The checks run in order and the first match decides. A stored Closed status depends only on
    /// EditIssueStatusToClose. A Closed selection on an issue that is not yet closed depends only
    /// on EditIssueClosed. Otherwise the general EditIssueStatusClosed permission grants access,
    /// and failing that the author, reviewer or assignee permission grants it when the current
    /// collaborator holds that role.
    /// </summary>
    private bool CanEditIssueStatus()
    {
        if (Issue.Status != null && Issue.Status.Name == "Closed")
            return m_parent.IsActionAllowed(RoleAction.EditIssueStatusToClose);

        if (Status == "Closed")
            return m_parent.IsActionAllowed(RoleAction.EditIssueClosed);

        if (m_parent.IsActionAllowed(RoleAction.EditIssueStatusClosed))
        {
            return true;
        }

        if (Issue.CreateAuthorId == m_currentCollaborator.Id 
            && m_parent.IsActionAllowed(RoleAction.EditIssueStatusAuthor))
        {
            return true;
        }

        if (Issue.ReviewerId == m_currentCollaborator.Id
            && m_parent.IsActionAllowed(RoleAction.EditIssueStatusReviewer))
        {
            return true;
        }

        if (Issue.AssignedCollaboratorIds.Contains(m_currentCollaborator.Id) 
            && m_parent.IsActionAllowed(RoleAction.EditIssueStatusAssigned))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A Closed selection blocks editing for everyone. Otherwise the general EditIssue permission
    /// grants it, and failing that the author, reviewer or assignee permission grants it when the
    /// current collaborator holds that role.
    /// </summary>
    private bool CanEditIssue()
    {
        if (Status == "Closed")
            return false;

        if (m_parent.IsActionAllowed(RoleAction.EditIssue))
        {
            return true;
        }

        if (Issue.CreateAuthorId == m_currentCollaborator.Id
            && m_parent.IsActionAllowed(RoleAction.EditIssueAuthor))
        {
            return true;
        }

        if (Issue.ReviewerId == m_currentCollaborator.Id 
            && m_parent.IsActionAllowed(RoleAction.EditIssueReviewer))
        {
            return true;
        }

        if (Issue.AssignedCollaboratorIds.Contains(m_currentCollaborator.Id) 
            && m_parent.IsActionAllowed(RoleAction.EditIssueAssigned))
        {
            return true;
        }

        return false;
    }

    private bool CanSendComment()
    {
        return m_parent.IsActionAllowed(RoleAction.CommentIssue);
    }

    private void SetIssueStatuses()
    {
        // The list is copied so that removing an entry leaves the shared CyritorViewModel.Statuses
        // intact.
        List<LabelDto> statuses = new(CyritorViewModel.Statuses);
        // The status with Order 4 is removed only when the issue has a status, that status is not
        // Order 4, and the user lacks EditIssueClosed. For example, an issue at Order 2 viewed
        // without that permission gets a list without the Order 4 entry. An issue without a
        // status, or one already at Order 4, keeps the full list.
        if (Issue.Status != null)
        {
            if (Issue.Status?.Order != 4)
            {
                if (!m_parent.IsActionAllowed(RoleAction.EditIssueClosed))
                {
                    LabelDto? reviewStatus = statuses.FirstOrDefault(s => s.Order == 4);
                    if (reviewStatus != null)
                    {
                        statuses.Remove(reviewStatus);
                    }
                }
            }
        }

        // Only names are exposed, and GetStatusId later maps a chosen name back to its id.
        IssueStatuses = statuses.Select(s => s.Name).ToArray();
    }

    /// <summary>
    /// Reruns on every update. A null stored status leaves Status unchanged, and a work phase id
    /// with no match leaves WorkPhase unchanged. SingleOrDefault throws if two work phases share
    /// the id.
    /// </summary>
    private void SetViewItem()
    {
        if (Issue.Status != null)
        {
            Status = Issue.Status.Name;
        }

        AssignedUsers = GetAssignedUsers();
        Reviewer =  GetUserName(Issue.ReviewerId);
        LabelDto? workPhase = m_parent.WorkPhases.SingleOrDefault(w => w.Id == Issue.WorkPhaseId);
        if (workPhase != null)
        {
            WorkPhase = workPhase.Name;
        }

        CompleteIssueDataAsync();
    }

    /// <summary>
    /// Each section is independent. A failed fetch is logged and leaves that property at its
    /// previous value, so one failure doesn't stop the later sections. When the issue has no ids
    /// for comments, history, documents, emails, parent or children, the previous value of that
    /// property is kept. Discipline, building and floor lists are instead reset to empty.
    /// </summary>
    private async void CompleteIssueDataAsync()
    {
        if (Issue.CommentIds != null && Issue.CommentIds.Any())
        {
            try
            {
                var comments = await m_syncService.IssueController.GetCommentsAsync(Issue.CommentIds.ToArray()).ConfigureAwait(false);
                Comments = new ObservableCollection<CommentDto>(comments.OrderBy(c => c.CreationDate));
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        if (Issue.Disciplines != null && Issue.Disciplines.Any())
        {
            // Ids with no matching label in the parent's lookup list are dropped. The resolved
            // labels are stored on the Issue and their abbreviations are shown.
            Issue.DisciplineLabels = m_parent.DisciplineDtos.Where(d => Issue.Disciplines.Contains(d.Id)).ToList();
            Disciplines = Issue.DisciplineLabels.Select(d => d.Abbreviation).ToList();
        }
        else
        {
            Disciplines = new();
        }

        if (Issue.Buildings != null && Issue.Buildings.Any())
        {
            Issue.BuildingLabels = m_parent.BuildingDtos.Where(b => Issue.Buildings.Contains(b.Id)).ToList();
            Buildings = Issue.BuildingLabels.Select(b => b.Abbreviation).ToList();
        }
        else
        {
            Buildings = new();
        }

        if (Issue.Floors != null && Issue.Floors.Any())
        {
            Issue.FloorLabels = m_parent.FloorDtos.Where(f => Issue.Floors.Contains(f.Id)).ToList();
            Floors = Issue.FloorLabels.Select(f => f.Abbreviation).ToList();
        }
        else
        {
            Floors = new();
        }

        if (!string.IsNullOrEmpty(Issue.IssueLogId))
        {
            try
            {
                var issueLogs = await m_syncService.IssueController.GetIssueLogDtoAsync(Issue.IssueLogId).ConfigureAwait(false);
                List<IssueHistory> histories = GetIssueHistories(issueLogs);
                // The newest entries come first, while comments are sorted oldest first.
                Histories = new ObservableCollection<IssueHistory>(histories.OrderByDescending(h => h.CreationDate));
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        if (Issue.LinkedDocumentVersionIds != null && Issue.LinkedDocumentVersionIds.Any())
        {
            try
            {
                IReadOnlyList<DocumentVersionDto> dtos = await m_syncService.IssueController.GetDtoListAsync<DocumentVersionDto>(Issue.LinkedDocumentVersionIds.ToArray()).ConfigureAwait(false);
                Documents = dtos.ToList();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        if (Issue.LinkedEmailIds != null && Issue.LinkedEmailIds.Any())
        {
            // Emails are taken from the parent's list, not fetched, so only ids found in that list
            // appear.
            Emails = m_parent.Emails.Where(e => Issue.LinkedEmailIds.Contains(e.Id)).ToList();
        }

        if (!string.IsNullOrEmpty(Issue.ParentId))
        {
            try
            {
                MainTask = await m_syncService.IssueController.GetIssuesAsync(new string[] { Issue.ParentId }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        if (Issue.ChildrenIds != null && Issue.ChildrenIds.Any())
        {
            try
            {
                SubTasks = await m_syncService.IssueController.GetIssuesAsync(Issue.ChildrenIds.ToArray()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        // Applies the title for whichever list is active again after the data has been replaced.
        SwitchListData(IsComment);

    }

    /// <summary>
    /// Entries for which the helper produces no content are skipped. The others get the creator's
    /// display name and a local-time creation date.
    /// </summary>
    private List<IssueHistory> GetIssueHistories(List<IssueLogEntryDto> issueLogs)
    {
        List<IssueHistory> histories = new();
        issueLogs.ForEach(log =>
        {
            var history = m_issueLogHelper.GetIssueHistoryContent(log);
            if (!string.IsNullOrEmpty(history.Content))
            {
                history.Creator = GetUserName(log.UserId);
                history.CreationDate = log.CreationDate.ToLocalTime();
                histories.Add(history);
            }
        });

        return histories;
    }

    /// <summary>
    /// Null or empty text is ignored, but text made only of spaces is sent.
    /// </summary>
    private void SendComment(string commentText)
    {
        if (string.IsNullOrEmpty(commentText))
        {
            return;
        }

        SendCommentAsync(commentText);
    }

    /// <summary>
    /// The input box is cleared only after a successful post. API and HTTP failures are logged and
    /// leave the text in place for another try, while other exception types are not caught here.
    /// </summary>
    private async void SendCommentAsync(string commentText)
    {
        try
        {
            await PostCommentAsync(commentText).ConfigureAwait(false);
            CommentText = string.Empty;
        }
        catch (Exception exception) when (exception is ApiRequestException or HttpRequestException)
        {
            Log.Error(exception.ToString());
        }
    }

    private async Task<CommentDto> PostCommentAsync(string commentText)
    {
        // Both values are wrapped in PropertyUpdate, and only the issue id and text are set.
        PersistCommentDto dto = new()
        {
            IssueId = new PropertyUpdate<string> { Value = Issue.IssueId},
            Text = new PropertyUpdate<string> { Value = commentText }
        };

        return await m_apiService.PostAsync<PersistCommentDto, CommentDto>(dto).ConfigureAwait(false);
    }

    private void EditIssue(object? obj)
    {
        CyritorViewModel.AppMain.OpenIssueWindow(Issue, m_parent);
    }

    /// <summary>
    /// Ids are compared without regard to case against the project's user previews. An empty id or
    /// an unknown one gives an empty string.
    /// </summary>
    private string GetUserName(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return string.Empty;
        }

        foreach (CollaboratorDto user in m_parent.Project.UserPreviews)
        {
            if (string.Equals(user.Id, id , StringComparison.InvariantCultureIgnoreCase))
            {
                return GetCollaboratorName(user);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Each assignee id maps to one entry in the same order, and unknown ids give empty names.
    /// </summary>
    private List<string> GetAssignedUsers()
    {
        return Issue.AssignedCollaboratorIds.Select(i => GetUserName(i)).ToList();
    }

    private void OnSelectViewpoint(Viewpoint? viewPoint)
    {
        if (viewPoint == null) return;

        CyritorViewModel.AppMain.ShowViewpoint(viewPoint, Issue.Name);
    }

    /// <summary>
    /// Returns the id of the first status whose name matches exactly, or null when none does,
    /// including for a null name.
    /// </summary>
    private string GetStatusId(string? name )
    {
        return CyritorViewModel.Statuses.FirstOrDefault(s => s.Name == name)?.Id;
    }
}
