/*
 * Lists the user's projects and opens one. On construction it subscribes to CurrentUserUpdated,
 * which reloads the list, and loads once after any open project is logged out; Dispose removes the
 * subscription. Selecting a project logs into it, switches storage and sync state, fetches the
 * current collaborator and hands over to the container page.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Cyritor.Commands;
using Cyritor.Events;

using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Interfaces.Services;
using Cyritor.Shared.Services;
using Cyritor.Services;

namespace Cyritor.ViewModels {
  public class ProjectListViewModel : BaseViewModel {
    private readonly CyritorViewModel m_parent;

    private readonly IApiService m_apiService;
    private readonly IAuthService m_authService;
    private readonly BaseStorageService m_storageService;

    private readonly SyncService m_syncService;

    private IReadOnlyList<ProjectDto> m_projects;

    #region Properties

    public ICommand ProjectSelectionCommand { get; }
    public ICommand LogoutCommand { get; }

    public IReadOnlyList<ProjectDto> Projects {
      get => m_projects;
      private set {
        m_projects = value;
        OnPropertyChanged("Projects");
      }
    }
    #endregion

    #region Constructors

    public ProjectListViewModel(CyritorViewModel parent) {
      m_parent = parent;
      m_apiService = parent.ApiService;
      m_authService = parent.AuthService;
      m_storageService = parent.StorageService as BaseStorageService;
      m_syncService = parent.SyncService as SyncService;
      m_syncService.CurrentUserUpdated += OnUserUpdated;

      ProjectSelectionCommand = new RelayCommand<ProjectDto>(SelectProject);
      LogoutCommand = new RelayCommand<object>(Logout);

      // ContinueWith runs whether the logout succeeded or failed, and the load it starts is not
      // awaited.
      m_apiService.TryLogoutProjectAsync().ContinueWith(t => LoadProjectsAsync());
    }
    #endregion

    #region Methods

    public void Dispose() {
      m_syncService.CurrentUserUpdated -= OnUserUpdated;
    }

    private void OnUserUpdated(object sender, UserUpdatedEventArgs e) {
      LoadProjectsAsync();
    }

    /// <summary>
    /// Without a current user nothing loads; storage is prepared for the user before the request,
    /// and a failed request leaves the previous list in place.
    /// </summary>
    private async Task LoadProjectsAsync() {
      var user = m_syncService.CurrentUser;
      if (user == null) {
        return;
      }
      await m_storageService.OnLoginAsync(user.Id);

      try {
        var projects = await m_apiService.GetDataByEndpointAsync<ProjectDto>("project").ConfigureAwait(true);
        Projects = projects;
      } catch (ApiRequestException ex) {
        Log.Error(ex.ToString());
      } catch (HttpRequestException ex) {
        Log.Error(ex.ToString());
      }
    }

    private async void SelectProject(ProjectDto project) {
      if (project == null) return;

      // An expired trial only shows a notice, and no request is made.
      if (project.TrialExpired) {
        var content = CyritorViewModel.LanguageResource["ExpiredProject"] as string;
        CyritorViewModel.AppMain.VisoMessage("Cyritor", content);
        return;
      }

      // Each step awaits the previous one, so the container page opens only after all four steps
      // succeed; an API error shows the server's message, and any other error shows a generic one.
      try {
        await m_apiService.LoginProjectAsync(project.Id);
        await m_storageService.OnProjectChangedAsync(project.Id);
        await m_syncService.SetCurrentProjectAsync(project);

        m_syncService.CurrentCollaborator = await m_apiService.GetCurrentCollaboratorAsync();

        m_parent.GotoContainerPage(project);
      } catch (ApiRequestException ex) {
        var title = CyritorViewModel.LanguageResource["Error"] as string;
        CyritorViewModel.AppMain.VisoMessage(title, ex.Message);
        Log.Error(ex.ToString());
      } catch (Exception ex) {
        var title = CyritorViewModel.LanguageResource["Error"] as string;
        var content = CyritorViewModel.LanguageResource["ErrorMessage"] as string;
        CyritorViewModel.AppMain.VisoMessage(title, content);
        Log.Error(ex.ToString());
      }
    }

    /// <summary>
    /// LogoutAsync is not awaited; the login page appears at once and, through GotoLoginPage, gets
    /// a new SyncService.
    /// </summary>
    private void Logout(object obj) {
      m_authService.LogoutAsync();
      m_parent.GotoLoginPage();
    }
    #endregion
  }
}
