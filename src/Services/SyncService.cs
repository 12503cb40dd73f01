/*
 * Holds the current user and project, subscribes through the API service to push notifications
 * about them, and turns each notification into one of its typed events. InitUserAsync and
 * SetCurrentProjectAsync each load state first, subscribe their handlers once, then ask the server
 * to watch the user or project. Project summaries are handled on a background task, and every
 * event is raised through Task.Run, so subscribers run on thread-pool threads, not the caller's.
 * Dispose releases the subscriptions and clears their fields, after which the next init call
 * subscribes again.
 */
#region Related components
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyritor.Controller;
using Cyritor.Events;
using Cyritor.Interface;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Enums.Sync;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.Sync;
using Cyritor.ViewModels;
#endregion

namespace Cyritor.Services
{
    public class SyncService : ISyncService, IDisposable
    {
        private readonly IApiService m_apiService;
        /// <summary>
        /// Each of these four subscription handles is null until its handler is subscribed, and
        /// goes back to null on Dispose. The null checks keep a repeated init call from subscribing
        /// a second time.
        /// </summary>
        private IDisposable m_projectRelatedChangeHandler;
        private IDisposable m_userRelatedChangeHandler;
        private IDisposable m_userAddedProjectHandler;
        private IDisposable m_userRemovedProjectHandler;

        public event EventHandler<UserUpdatedEventArgs>? CurrentUserUpdated;
        public event EventHandler<UpdateIssueEventArgs>? IssueUpdated;
        public event EventHandler<UpdateModelEventArgs>? ModelUpdated;
        public event EventHandler<UpdateDocumentVersionEventArgs>? DocumentVersionUpdated;
        public event EventHandler<UpdateTagsEventArgs>? TagUpdated;
        public event EventHandler<EventArgs>? FolderUpdated;
        public event EventHandler<UpdateProcessEventArgs>? ProcessUpdated;
        public event EventHandler<UpdateProjectEventArgs>? ProjectUpdated;

        public SyncService(CyritorController controller)
        {
            m_apiService = controller.ApiService;
            // Builds its own IssueController over the controller's API and storage services; the
            // summary handler uses it to load the DTOs that the events carry.
            IssueController = new IssueController(controller.ApiService, controller.StorageService);
        }

        public UserDto? CurrentUser { get; set; }

        public CollaboratorDto? CurrentCollaborator { get; set; }

        public ProjectDto? CurrentProject { get; set; }

        public IssueController IssueController { get; }

        /// <summary>
        /// Switches the current project. The property is set before any await, and collaborators
        /// come from the "collaborator" endpoint with deleted ones dropped.
        /// </summary>
        public async Task SetCurrentProjectAsync(ProjectDto project)
        {
            var oldProject = CurrentProject;
            CurrentProject = project;

            var collabList = await m_apiService.GetDataByEndpointAsync<CollaboratorDto>("collaborator");
            CurrentProject.UserPreviews = collabList.Where(c => !c.IsDeleted).ToList();

            if (project != null)
            {
                await m_apiService.EnsureSyncConnectedAsync();
            }

            // One summary handler serves every project and filters by CurrentProject.Id itself, so
            // switching projects needs no resubscription.
            if (m_projectRelatedChangeHandler == null)
            {
                m_projectRelatedChangeHandler = m_apiService.SubscribeProjectChangedSummaryHandler(HandleProjectChangedSummaryAsync);
            }

            // The new project is watched before the old one is dropped. Switching from A to B
            // watches B, then stops A. Calling again with A watches A and stops nothing, since the
            // ids are equal.
            await m_apiService.WatchProjectAsync(CurrentProject.Id);

            if (oldProject != null && oldProject.Id != CurrentProject.Id)
            {
                await m_apiService.StopWatchingProjectAsync(oldProject.Id);
            }
        }

        /// <summary>
        /// Loads the current user first, so CurrentUser is set before the handlers below compare
        /// ids against it. It then subscribes each of the three user handlers once and starts
        /// watching the user.
        /// </summary>
        public async Task InitUserAsync()
        {
            await UpdateCurrentUserAsync();

            await m_apiService.EnsureSyncConnectedAsync();

            if (m_userAddedProjectHandler == null)
            {
                m_userAddedProjectHandler = m_apiService.SubscribeUserAddedToProjectHandler(HandleUserAddedToProjectAsync);
            }

            if (m_userRemovedProjectHandler == null)
            {
                m_userRemovedProjectHandler = m_apiService.SubscribeUserRemovedFromProjectHandler(HandleUserRemovedFromProjectAsync);
            }

            if (m_userRelatedChangeHandler == null)
            {
                m_userRelatedChangeHandler = m_apiService.SubscribeUserChangedHandler(HandleUserChangedAsync);
            }

            await m_apiService.WatchCurrentUserAsync();
        }

        /// <summary>
        /// Refetches the user, which raises CurrentUserUpdated, only when the notice concerns the
        /// current user. Notices about other users are ignored.
        /// </summary>
        private async Task HandleUserAddedToProjectAsync(string userId, string projectId)
        {
            if (CurrentUser?.Id == userId)
            {
                await UpdateCurrentUserAsync().ConfigureAwait(false);
            }
        }

        private async Task HandleUserRemovedFromProjectAsync(string userId, string projectId)
        {
            if (CurrentUser?.Id == userId)
            {
                await UpdateCurrentUserAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on the changed user's id. While CurrentUser is null, a
        /// non-null id never matches.
        /// </summary>
        private async Task HandleUserChangedAsync(UserChangedDto dto)
        {
            if (dto.UserId == CurrentUser?.Id)
            {
                await UpdateCurrentUserAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns at once and does the work on a background task, so the sender never waits on it.
        /// An entry whose handling fails is logged, and the entries after it are still handled.
        /// </summary>
        private Task HandleProjectChangedSummaryAsync(ProjectSyncLogSummaryDto arg)
        {
            // The background task reads CurrentProject when it runs, not when the summary arrived.
            // A summary for a project that was switched away from in between is therefore dropped.
            Task.Run(async () =>
            {
                if (CurrentProject == null || CurrentProject.Id != arg.ProjectId)
                {
                    return;
                }

                // A deleted project's summary raises no events, and all of its entries are
                // skipped.
                if (arg.IsProjectDeleted)
                {
                    return;
                }

                foreach (var summary in arg.DataSummaryEntries)
                {
                    try
                    {
                        switch (summary.DataType)
                        {
                            // Issue ids raise up to three IssueUpdated events, in the order
                            // create, update, delete. Each event carries only its own id list, and
                            // an empty list raises nothing.
                            case DataType.Issue:
                                if (summary.AddedIds.Any())
                                {
                                    await UpdateIssueAsync(summary.AddedIds, OperationType.Create)
                                        .ConfigureAwait(false); // added
                                }

                                if (summary.UpdatedIds.Any())
                                {
                                    await UpdateIssueAsync(summary.UpdatedIds, OperationType.Update)
                                        .ConfigureAwait(false); // updated
                                }

                                if (summary.DeletedIds.Any())
                                {
                                    await UpdateIssueAsync(summary.DeletedIds, OperationType.Delete)
                                        .ConfigureAwait(false); // deleted
                                }

                                break;
                            case DataType.ModelFile:
                                // Only added models are handled: their previews are loaded in one
                                // call and raised together. Updated and deleted model ids raise
                                // nothing.
                                if (summary.AddedIds.Any())
                                {
                                    var models = await IssueController.GetModelFilePreviewAsync(summary.AddedIds.ToArray())
                                        .ConfigureAwait(false);
                                    await UpdateModelAsync(models).ConfigureAwait(false);
                                }

                                break;
                            case DataType.Tag:
                                // Any tag entry reloads every tag in the project, whatever its id
                                // lists hold, and raises the full list.
                                var labels = await IssueController.GetTagsInProjectAsync().ConfigureAwait(false);
                                await UpdateTagsInProjectAsync(labels);
                                break;
                            case DataType.Document:
                                if (summary.AddedIds.Any())
                                {
                                    var documents = await IssueController.GetDtoListAsync<DocumentVersionDto>(
                                            summary.AddedIds.ToArray())
                                        .ConfigureAwait(false);

                                    await UpdateDocumentVersionAsync(documents).ConfigureAwait(false);
                                }

                                break;
                            case DataType.Folder:
                                // The folder event carries no ids; it only signals that a folder
                                // was added.
                                if (summary.AddedIds.Any())
                                {
                                    await UpdateFolderAsync().ConfigureAwait(false);
                                }

                                break;
                            case DataType.Process:
                                if (summary.UpdatedIds.Any())
                                {
                                    await UpdateProcessAsync(summary.UpdatedIds).ConfigureAwait(false);
                                }
                                break;
                            // New comments become updates of their issues, so the comments are
                            // loaded to read each IssueId. Two new comments on one issue yield
                            // that issue's id twice, because the list is not deduplicated.
                            case DataType.Comment:
                                if (summary.AddedIds.Any())
                                {
                                    var issueIds = (await IssueController.GetDtoListAsync<CommentDto>(
                                                summary.AddedIds.ToArray())
                                            .ConfigureAwait(false))
                                        .Select(c => c.IssueId).ToList();

                                    await UpdateIssueAsync(issueIds, OperationType.Update).ConfigureAwait(false);
                                }
                                break;
                            case DataType.Project:
                                // Refetches the whole project and replaces CurrentProject,
                                // whatever ids the entry lists.
                                await UpdateProjectAsync().ConfigureAwait(false);
                                break;
                            // Viewpoint and Marker entries raise no event, and neither does any
                            // data type without a case here.
                            case DataType.Viewpoint:
                                break;
                            case DataType.Marker:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the fetched user before raising CurrentUserUpdated, so handlers that read
        /// CurrentUser see the new one. Awaiting the Task.Run means this returns only after every
        /// handler has run, and a handler's exception surfaces here.
        /// </summary>
        private async Task UpdateCurrentUserAsync()
        {
            var user = await m_apiService.GetCurrentUserAsync();
            CurrentUser = user;

            await Task.Run(() =>
            {
                CurrentUserUpdated?.Invoke(this, new());
            });
        }

        /// <summary>
        /// Like the other Update methods, this raises its event on the thread pool and waits for
        /// the handlers. The id list is passed to them as given.
        /// </summary>
        private async Task UpdateIssueAsync(List<string> issueIds,
            OperationType operationType)
        {
            await Task.Run(() => { IssueUpdated?.Invoke(this, new(issueIds, operationType)); });
        }

        private async Task UpdateModelAsync(
            IReadOnlyList<ModelFilePreviewDto> models)
        {
            await Task.Run(() => { ModelUpdated?.Invoke(this, new(models)); });
        }

        private async Task UpdateDocumentVersionAsync(
            IReadOnlyList<DocumentVersionDto> dto)
        {
            await Task.Run(() => { DocumentVersionUpdated?.Invoke(this, new(dto)); });
        }

        private async Task UpdateTagsInProjectAsync(
            IReadOnlyList<LabelDto> labels)
        {
            await Task.Run(() => { TagUpdated?.Invoke(this, new(labels)); });
        }

        private async Task UpdateFolderAsync()
        {
            await Task.Run(() => { FolderUpdated?.Invoke(this, new()); });
        }

        private async Task UpdateProcessAsync(
            List<string> ids)
        {
            await Task.Run(() => { ProcessUpdated?.Invoke(this, new(ids)); });
        }

        private async Task UpdateProjectAsync()
        {
            // Without a current project there is no id to reload, so no ProjectUpdated is raised.
            if (CurrentProject == null)
            {
                return;
            }

            var project = await IssueController.GetProjectDtoAsync(CurrentProject.Id).ConfigureAwait(false);
            // CurrentProject now holds the fetched object, not the one that was passed to
            // SetCurrentProjectAsync.
            CurrentProject = project;

            await Task.Run(() => { ProjectUpdated?.Invoke(this,new (project)); });
        }

        /// <summary>
        /// Releases the project subscription, then the user subscriptions. Each field is cleared,
        /// so a second Dispose does nothing, and a later InitUserAsync or SetCurrentProjectAsync
        /// subscribes anew.
        /// </summary>
        public void Dispose()
        {
            DisposeProjectRelatedHandler();
            DisposeUserRelatedHandler();
        }
        
        private void DisposeProjectRelatedHandler()
        {
            if (m_projectRelatedChangeHandler != null)
            {
                m_projectRelatedChangeHandler.Dispose();
                m_projectRelatedChangeHandler = null;
            }
        }

        private void DisposeUserRelatedHandler()
        {
            if (m_userAddedProjectHandler != null)
            {
                m_userAddedProjectHandler.Dispose();
                m_userAddedProjectHandler = null;
            }

            if (m_userRemovedProjectHandler != null)
            {
                m_userRemovedProjectHandler.Dispose();
                m_userRemovedProjectHandler = null;
            }

            if (m_userRelatedChangeHandler != null)
            {
                m_userRelatedChangeHandler.Dispose();
                m_userRelatedChangeHandler = null;
            }
        }
        
        /// <summary>
        /// Because this is async void, callers cannot await it, so failures are caught and logged
        /// here. It re-runs SetCurrentProjectAsync with the same project. That reloads
        /// collaborators, ensures the connection, reuses the summary handler if still set and
        /// re-sends the watch request. It stops nothing, since the ids match.
        /// </summary>
        public async void ReconnectProjectRelatedHub()
        {
            if (CurrentProject == null)
                return;
            
            try
            {
                await SetCurrentProjectAsync(CurrentProject);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }
    }
}
