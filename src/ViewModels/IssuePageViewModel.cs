/*
 * Hosts the issue page by switching SubScene between a reused issue list scene, a filter scene and
 * a freshly built detail scene; the back button is shown only away from the list. The constructor
 * copies project descriptors from the main view model, then blocks while it loads the collaborator
 * role, tags, work phases and inbox emails, and only then opens the list scene. Create, update,
 * status and viewpoint calls go through the sync service's issue controller, and API or HTTP
 * request failures are logged rather than thrown. Source paths reported by the list are collected
 * in a set and handed to each new filter scene.
 */
using Cyritor.Commands;
using Cyritor.Events;
using Cyritor.Models;
using Cyritor.Shared.Descriptors;
using Cyritor.Services;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Filters;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyritor.ViewModels
{
    /// <summary>
    /// <see cref="IssueListScene"/>を含めて、指摘事項のページの全部タブを表示するためのViewModelクラス。
    /// タブの混ぜ合わせするコントロールの管理を行う。
    /// 備考:
    ///     親オブジェクトはView構造上にFindするLogicTreeを親と呼んでいます（ModelとViewModelの親子ではない）
    /// </summary>
    public class IssuePageViewModel : BaseViewModel
    {
        #region Fields
        /// <summary>
        /// Used for the role request and passed to each new detail scene.
        /// </summary>
        private readonly IApiService m_apiService;
        private readonly Controller.IssueController m_controller;
        private Page m_subScene;
        private Visibility m_backVisibility = Visibility.Collapsed;
        /// <summary>
        /// Source paths reported by the list; duplicates collapse into one entry.
        /// </summary>
        private HashSet<string> m_sources = new();
        /// <summary>
        /// Role for the current project; while null, IsActionAllowed denies every action.
        /// </summary>
        private CollaboratorRoleDefinitionDto m_role;
        /// <summary>
        /// Created by the first OpenIssueListScene call and reused afterwards, so the list keeps
        /// its view model and offset.
        /// </summary>
        private IssueListScene m_listScene;
        #endregion

        #region Properties
        /// <summary>
        /// Services.SyncService. To get controller of 指摘事項
        /// </summary>
        public SyncService SyncService { get; }
        
        /// <summary>
        /// View (Scene) につながるコマンド「戻る」。
        /// クリックすると前の画面に戻る。
        /// </summary>
        public ICommand BackCommand { get; }

        public ProjectDto Project { get; private set; }
        /// <summary>
        ///  Discipline (分科) ダイスクリプター詳細 ("プロジェクト詳細情報 (dtos)" の "config")
        /// </summary>
        public IReadOnlyList<LabelDto> DisciplineDtos { get; }
        /// <summary>
        ///  建物(部分)ダイスクリプター詳細
        /// </summary>
        public IReadOnlyList<LabelDto> BuildingDtos { get; }
        /// <summary>
        ///  階ダイスクリプター詳細
        /// </summary>
        public IReadOnlyList<LabelDto> FloorDtos { get; }
        /// <summary>
        ///  指摘事項タグ詳細
        /// </summary>
        public IReadOnlyList<LabelDto> Tags { get; private set; }
        /// <summary>
        /// ワークフェーズ詳細
        /// </summary>
        public IReadOnlyList<LabelDto> WorkPhases { get; private set; }
        /// <summary>
        /// 元のメールデータ詳細
        /// </summary>
        public IReadOnlyList<InboxEmailDto> Emails { get; private set; }
        /// <summary>
        /// ロール詳細。
        /// "プロジェクト詳細情報 (dtos)" の "role"
        /// </summary>
        public IReadOnlyList<CollaboratorGroupDto> Roles { get; private set; } = new List<CollaboratorGroupDto>();
        /// <summary>
        /// tab (中身) を表すシーン。
        /// Page から紐づかれる親 (LogicTree) を探す事により ViewModel オブジェクトにアクセスすることを可能にし、
        /// ユーザーイベントの先はCyritorViewModelの <see cref="CyritorViewModel.AppMain"/> のViewModelに流れる。
        /// </summary>
        public Page SubScene
        {
            get => m_subScene;
            set
            {
                // A detail scene is built anew each time it opens, so the one replaced here is
                // released.
                (m_subScene?.DataContext as IssueDetailViewModel)?.Dispose();
                m_subScene = value;
                OnPropertyChanged();
            }
        }

        public Visibility BackVisibility
        {
            get => m_backVisibility;
            set
            {
                m_backVisibility = value;
                OnPropertyChanged();
            }
        }
        



        #endregion

        #region Constructors, Destructor
        public IssuePageViewModel(CyritorViewModel parent)
        {
            m_apiService = parent.ApiService;
            // Cast to the concrete type because the issue controller and the update events are
            // read from it.
            SyncService = parent.SyncService as SyncService;
            Project = parent.SyncService.CurrentProject;
            BackCommand = new RelayCommand<object>(BackScene);
            DisciplineDtos = parent.DisciplineDtos;
            BuildingDtos = parent.BuildingDtos;
            FloorDtos = parent.FloorDtos;
            Roles = parent.Roles;
            m_controller = SyncService.IssueController;
            SyncService.TagUpdated += OnTagUpdated;
            // The role is loaded before the list scene opens, since the list's view model asks
            // IsActionAllowed for CanCreate when it is built. SetRole blocks on the permissions
            // request, and its exceptions reach this constructor.
            SetRole();
            // Blocks until tags, work phases and emails are loaded, one after another.
            Initialize();
            // Assigns a null filter to the list view model before its first fetch from here.
            OpenIssueListScene(null);
        }
        #endregion

        #region Methods
        /// <summary>
        /// 指摘事項の詳細ページに遷移する。同時に、戻るボタンが表示になる。(View(呼出元): <see cref="IssueListScene"/>)
        /// </summary>
        /// <param name="issue">表示する詳細情報</param>
        public void OpenIssueDetailScene(Issue issue)
        {
            BackVisibility = Visibility.Visible;
            // Each call builds a new detail scene for the given issue, current user and current
            // collaborator.
            SubScene = new IssueDetailScene(this, m_apiService, issue, SyncService.CurrentUser, SyncService.CurrentCollaborator);
        }
        
        /// <summary>
        /// 指摘事項のフィルタリングのページに遷移する。同時に、戻るボタンが表示になる。(View(呼出元): <see cref="IssueListScene"/>)
        /// </summary>
        public void OpenIssueFilterScene()
        {
            // The filter settings and query id are read from the list's view model, so the filter
            // scene can only open once the list scene exists.
            if(m_listScene is null)
                throw new InvalidProgramException("Don't create issue list page.");
            
            BackVisibility = Visibility.Visible;
            var listViewModel = m_listScene.DataContext as IssueListViewModel;
            // GetSources hands over a copy, so paths added later do not change what this scene
            // received.
            SubScene = new IssueFilterScene(listViewModel.IssueFilterDto, listViewModel.QueryId, this, GetSources());
        }

        /// <summary>
        /// 指摘事項一覧のページに遷移する。戻るボタンを非表示にする。
        /// (View(呼出元): <see cref="IssueListScene"/>)
        /// </summary>
        /// <param name="filterDto">フィルタオブジェクト None or 新しい IssueFilterSettingsDto</param>
        public void OpenIssueListScene(IssueFilterSettingsDto filterDto)
        {
            // フィルタリングページの戻るボタンを押す、キャンセルボタンを押す、保存ボタンを押す時に、
            // 新規に作成するのではなく、元作った指摘事項リストのページを再表示する。
            if (m_listScene is null) m_listScene = new IssueListScene(this);
            
            BackVisibility = Visibility.Collapsed;
            var listViewModel = m_listScene.DataContext as IssueListViewModel;
            // The given filter, null included, replaces the list's current one. The list is
            // refetched at its current offset before it is shown.
            listViewModel.IssueFilterDto = filterDto;
            listViewModel.GetIssuesAsync();
            SubScene = m_listScene;
        }

        // キャンセルボタン、戻るボタンを押す場合
        public void BackScene(object obj)
        {
            // Unlike OpenIssueListScene, going back neither changes the filter nor refetches; if
            // no list scene exists, the current scene stays.
            BackVisibility = Visibility.Collapsed;
            if (m_listScene is not null)
            {
                SubScene = m_listScene;
            }
        }

        /// <summary>
        /// 指摘事項の作成処理
        /// </summary>
        /// <param name="issue">作成する指摘事項</param>
        /// <returns>作成 された指摘事項</returns>
        public async Task<Issue> CreateIssueAsync(Issue issue)
        {
            // A null issue returns null without a request.
            if (issue is null) return null;
            try
            {
                // Only API and HTTP request failures become null; other exceptions reach the
                // caller.
                return await m_controller.CreateIssueAsync(issue).ConfigureAwait(false);
            }
            catch (Exception e) when (e is ApiRequestException or HttpRequestException)
            {
                Log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// 指摘事項にビューポイントを追加する。同時に、
        /// 指摘事項とビューポイントの一時保存ファイルも削除する。
        /// </summary>
        /// <param name="originIssue">ビューポイントを作成する編集中の指摘事項。一時保存の指摘事項のビューポイントを利用して、該当指摘事項にビューポイント追加を実現する。</param>
        /// <param name="newIssue">ビューポイントを追加したい指摘事項</param>
        public async Task AddViewpointsAsync(Issue originIssue, Issue newIssue)
        {
            try
            {
                // Only viewpoints not marked deleted and without a server id, i.e. ones not yet
                // created, are sent.
                var viewpoints = originIssue.Viewpoints.Where(v => !v.Delete && string.IsNullOrEmpty(v.ViewpointId));
                foreach (var viewpoint in viewpoints)
                {
                    var created = await m_controller
                        .CreateViewpointAsync(viewpoint, newIssue.IssueId, Project.Id)
                        .ConfigureAwait(false);

                    // After each successful create, the server id is appended and the local
                    // snapshot file removed. A failure stops the loop, leaving earlier viewpoints
                    // created and later ones unsent.
                    newIssue.ViewpointIds.Add(created.ViewpointId);
                    DeleteTempFile(viewpoint.SnapShot);
                }
            }
            catch (Exception e) when (e is ApiRequestException or HttpRequestException or AggregateException)
            {
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// 指摘事項を更新する。
        /// </summary>
        /// <param name="issue">更新された指摘事項</param>
        /// <returns>レスポンスされた指摘事項。リクエスト失敗の場合はnull</returns>
        public async Task<Issue> UpdateIssueAsync(Issue issue)
        {
            if (issue is null) return null;
            try
            {
                // Returns null on API or HTTP request failure; other exceptions propagate.
                return await m_controller.UpdateIssueAsync(issue).ConfigureAwait(false);
            }
            catch (Exception e) when (e is ApiRequestException or HttpRequestException)
            {
                Log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// 指摘事項のステータスを更新する。
        /// </summary>
        /// <param name="issue">更新された指摘事項</param>
        /// <param name="statusId">StatusのID</param>
        public void UpdateStatus(Issue issue, string statusId)
        {
            // Started without awaiting, so neither the result nor a logged failure reaches the
            // caller.
            if (issue is null) return;
            UpdateStatusAsync(issue, statusId);
        }
        /// <summary>
        /// ロールのアクション権限があるかを確認する。
        /// </summary>
        /// <param name="action">外部Appの使う指摘アクション</param>
        /// <returns>権限があるかどうかを返す</returns>
        public bool IsActionAllowed(RoleAction action)
        {
            // Denied when no role is loaded or the action is not listed in the role.
            if (m_role is null) return false;
            var roleAction = m_role.Actions.FirstOrDefault(a => a.Action == action);
            if (roleAction is null) return false;

            return roleAction.IsAllowed;
        }
        /// <summary>
        /// 指摘事項が、あるユーザーから見えるかを確認する。
        /// </summary>
        /// <param name="issue">指摘事項</param>
        /// <param name="roleId">ロールID</param>
        /// <returns>見えるかどうかを返す</returns>
        public bool IsIssueVisible(Issue issue, string roleId)
        {
            string userId = SyncService.CurrentCollaborator.Id;

            // Visible to the creator, the reviewer or an assigned collaborator, when visibility is
            // None, or when it is Personal and roleId is among the allowed groups. && binds
            // tighter than ||, so the null check guards only the assigned-ids lookup.
            return issue.CreateAuthorId == userId
                || issue.ReviewerId == userId
                || issue.AssignedCollaboratorIds is not null && issue.AssignedCollaboratorIds.Contains(userId)
                || issue.Visibility is IssueVisibility.None
                || (issue.Visibility is IssueVisibility.Personal
                    && issue.AllowedCollaboratorGroups.Contains(roleId));
        }

        /// <summary>
        /// ロールIDを返す
        /// </summary>
        public string GetRoleId()
        {
            // Requires SetRole to have produced a role; with a null role this throws.
            return m_role.RoleId;
        }

        /// <summary>
        /// 外部起動用データの参照元ファイルのパス履歴を更新する。
        /// </summary>
        /// <param name="newSources">ファイルのフルパスのイテレータブル</param>
        public void AddSources(IEnumerable<string> newSources)
        {
            // HashSet.Add ignores paths already present.
            foreach (string src in newSources)
                m_sources.Add(src);
        }
        private async Task<IReadOnlyList<LabelDto>> GetTagsInProjectAsync()
        {
            try
            {
                // Any exception yields an empty tag list.
                return await m_controller.GetTagsInProjectAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Do nothing
            }
            return new List<LabelDto>();
        }

        private async Task<IReadOnlyList<LabelDto>> GetWorkPhasesAsync()
        {
            // Has no catch, so a failure here propagates through Initialize out of the
            // constructor.
            return await m_controller.GetWorkPhasesInProjectAsync(Project.Id).ConfigureAwait(false);
        }

        private void OnTagUpdated(object sender, UpdateTagsEventArgs e)
        {
            // A null payload keeps the previous tags.
            if (e.Tags is null) return;
            Tags = e.Tags;
        }

        private void Initialize()
        {
            // Without a project, tags, work phases and emails stay null.
            if (Project == null) return;

            // Task.Run starts each async call off the caller's synchronization context, so
            // blocking on its result does not wait on a continuation that needs this thread.
            Tags = Task.Run(() => GetTagsInProjectAsync()).GetAwaiter().GetResult();
            WorkPhases = Task.Run(() => GetWorkPhasesAsync()).GetAwaiter().GetResult();
            Emails = Task.Run(() => GetEmailsAsync()).GetAwaiter().GetResult();
        }

        private async Task<IReadOnlyList<InboxEmailDto>> GetEmailsAsync()
        {
            try
            {
                // Any exception yields an empty email list.
                return await m_controller.GetInboxEmailsAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Do nothing
            }

            return new List<InboxEmailDto>();
        }

        private async void UpdateStatusAsync(Issue issue, string statusId)
        {
            try
            {
                // Exceptions other than API or HTTP request failures escape this async void
                // method, where the caller cannot catch them.
                await m_controller.UpdateStatusAsync(issue, statusId).ConfigureAwait(false);
            }
            catch (Exception e) when (e is ApiRequestException or HttpRequestException)
            {
                Log.Error(e.ToString());
            }
        }

        private string[] GetSources()
        {
            // Returns a copy of the path set as an array.
            return m_sources.ToArray();
        }

        // IssueModuleでプロジェクトを選択した後に、このメッソドを実行して、カレントプロジェクトの指摘事項権限を取得を取得する。
        private void SetRole()
        {
            // この権限IDで、指摘事項詳細ページのActionボタンの表示を制御する。

            m_role = Task.Run(() => m_apiService.GetDtoByEndpointAsync<CollaboratorRoleDefinitionDto>("collaborator-permissions"))
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// ある一時保存ファイルのパスを指定して、削除する。
        /// </summary>
        /// <param name="filepath"></param>
        private void DeleteTempFile(string filepath)
        {
            // Only existing files are deleted. Only IOException is caught and logged as a warning;
            // other exceptions from Delete reach the caller.
            if (File.Exists(filepath))
            {
                try
                {
                    File.Delete(filepath);
                } catch (IOException ex)
                {
                    Log.Warning(ex.ToString());
                }
            }
        }
        #endregion
    }
}
