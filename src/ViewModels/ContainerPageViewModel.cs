/*
 * Drives one project's container view. It switches the shown sub-page among the issue, model and
 * archive pages, each built once and reused, and SetMark updates the localized header label and
 * the underline visibilities to match. The constructor copies shared label lists from the parent,
 * subscribes to the sync service's model, folder and project events, and starts two
 * fire-and-forget loads; a successful model load then opens the model page. IsEnabled doubles as a
 * loading switch, because setting it to false shows the loading indicator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyritor.Models;
using Cyritor.Services;
using Cyritor.Shared;
using System.Windows;
using System.Windows.Input;
using Cyritor.Commands;
using Cyritor.Events;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.Folder;
using Page = System.Windows.Controls.Page;

namespace Cyritor.ViewModels
{
	public class ContainerPageViewModel : BaseViewModel
	{
		private readonly CyritorViewModel m_parent;
		private string m_containerLabel;
		/// <summary>
		/// The four underline visibilities start hidden; SetMark makes one of them visible for the
		/// matching page.
		/// </summary>
		private Visibility m_modelLine = Visibility.Hidden;
		private Visibility m_issueLine = Visibility.Hidden;
		private Visibility m_archivLine = Visibility.Hidden;
		private Visibility m_processLine = Visibility.Hidden;

		private Page m_importPage;
		private Page m_issuePage;
		private Page m_exportPage;
		private Page m_processPage;

		private Page m_subScene;
		private bool m_isEnabled;

		private Visibility m_loadingVisibility = Visibility.Hidden;

		public SyncService SyncService { get; }
		public ProjectDto Project { get; private set; }

		public ICommand ProjectCommand { get; }
		public ICommand LogoutCommand { get; }
		public ICommand ModelCommand { get; }
		public ICommand IssueCommand { get; }
		public ICommand ArchivCommand { get; }
		public IReadOnlyList<LabelDto> DisciplineDtos { get; }
		public IReadOnlyList<LabelDto> BuildingDtos { get; }
		public IReadOnlyList<LabelDto> FloorDtos { get; }

		public List<FolderData> FolderDatas { get; private set; }
		/// <summary>
		/// Models starts empty so OnModelUpdated can append to it before the first load finishes.
		/// LoadModelFiles replaces the list instead of appending, and no change notification is
		/// raised for either.
		/// </summary>
		public List<ModelFilePreviewDto> Models { get; private set; } = new ();
		public Visibility ModelLine
		{
			get => m_modelLine;
			private set
			{
				m_modelLine = value;
				OnPropertyChanged(nameof(ModelLine));
			}
		}
		public Visibility IssueLine
		{
			get => m_issueLine;
			private set
			{
				m_issueLine = value;
				OnPropertyChanged(nameof(IssueLine));
			}
		}
		public Visibility ArchivLine
		{
			get => m_archivLine;
			private set
			{
				m_archivLine = value;
				OnPropertyChanged(nameof(ArchivLine));
			}
		}
		public Visibility ProcessLine
		{
			get => m_processLine;
			private set
			{
				m_processLine = value;
				OnPropertyChanged(nameof(ProcessLine));
			}
		}
		public Page SubScene
		{
			get => m_subScene;
			private set
			{
				m_subScene = value;
				OnPropertyChanged(nameof(SubScene));
			}
		}

		public string ContainerLabel
		{
			get => m_containerLabel;
			private set
			{
				m_containerLabel = value;
				OnPropertyChanged(nameof(ContainerLabel));
			}
		}

		public bool IsEnabled
		{
			get => m_isEnabled;
			// Every assignment also recomputes LoadingVisibility, so the indicator follows the
			// flag: true gives Collapsed and false gives Visible.
			set
			{
				m_isEnabled = value;
				SetLoadingVisibility();
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		public Visibility LoadingVisibility
		{
			get => m_loadingVisibility;
			private set
			{
				m_loadingVisibility = value;
				OnPropertyChanged(nameof(LoadingVisibility));
			}
		}
		public ContainerPageViewModel(CyritorViewModel parent, ProjectDto project)
		{
			m_parent = parent;
			// parent.SyncService must be a SyncService instance; otherwise this is null and the
			// event subscriptions below throw.
			SyncService = parent.SyncService as SyncService;
			DisciplineDtos = parent.DisciplineDtos;
			BuildingDtos = parent.BuildingDtos;
			FloorDtos = parent.FloorDtos;

			this.Project = project;
			ProjectCommand = new RelayCommand<object>(GotoProjectPage);
			LogoutCommand = new RelayCommand<object>(Logout);
			ModelCommand = new RelayCommand<object>(OpenModelPage);
			IssueCommand = new RelayCommand<object>(OpenIssuePage);
			ArchivCommand = new RelayCommand<object>(OpenArchivPage);
			// Set before the loads start, so the loading indicator begins collapsed.
			IsEnabled = true;

			SyncService.ModelUpdated += OnModelUpdated;
			SyncService.FolderUpdated += OnFolderUpdated;
			SyncService.ProjectUpdated += OnProjectUpdated;
			// Both loads are async void, so the constructor returns before they complete; their
			// exceptions are caught and logged inside them.
			LoadModelFiles();
			GetFolderDatasAsync();
		}

		/// <summary>
		/// Releases the sync handlers once the page is replaced, as a new project opens its own.
		/// </summary>
		public void Dispose()
		{
			SyncService.ModelUpdated -= OnModelUpdated;
			SyncService.FolderUpdated -= OnFolderUpdated;
			SyncService.ProjectUpdated -= OnProjectUpdated;
		}

		public void OpenIssuePage(object obj)
		{
			// Unlike the model and archive pages, the issue page is built with the outer parent
			// view model, not with this one.
			m_issuePage ??= new Views.IssuePage(m_parent);

			SubScene = m_issuePage;
			SetMark();
		}

		private async void GetFolderDatasAsync()
		{
			// Until the request completes, and also after it fails, FolderDatas is this empty
			// list.
			FolderDatas = new List<FolderData>();
			try
			{
				// ConfigureAwait(false) means the list is filled off the UI thread, and no change
				// notification is raised for FolderDatas. Each reload fills its own list and then
				// hands it on, so overlapping reloads do not add into the same list.
				var allFolders = await SyncService.IssueController.GetDtoByEndpointAsync<IReadOnlyList<FolderDto>>($"folder?includeDescendants=true&$filter=isTopLevel eq true").ConfigureAwait(false);
				var folderDatas = new List<FolderData>();
				foreach (var folder in allFolders)
				{
					var folderData = GenerateFolderData(folder);
					folderDatas.Add(folderData);
				}
				FolderDatas = folderDatas;
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
			}
		}

		/// <summary>
		/// Copies the folder tree recursively. A folder without children keeps Children null rather
		/// than an empty list. For example, a top folder with two children, one of which has a
		/// child, yields four FolderData objects.
		/// </summary>
		private FolderData GenerateFolderData(FolderDto folder)
		{
			var folderData = new FolderData
			                 {
				                 Id = folder.Id,
				                 Name = folder.Name,
			                 };
			if (folder.ChildFolders is not null && folder.ChildFolders.Any())
			{
				folderData.Children = new List<FolderData>();
				foreach (var childFolder in folder.ChildFolders)
				{
					folderData.Children.Add(GenerateFolderData(childFolder));
				}
			}
			return folderData;
		}


		private void OnModelUpdated(object sender, UpdateModelEventArgs e)
		{
			// Null or empty updates are ignored. Others are appended with no duplicate check and
			// no change notification.
			if (e.Models == null || !e.Models.Any()) return;
			this.Models.AddRange(e.Models);

		}

		private void OnFolderUpdated(object sender, EventArgs e)
		{
			GetFolderDatasAsync();
		}

		private void OnProjectUpdated(object sender, UpdateProjectEventArgs e)
		{
			// Project has a private auto setter with no notification, so the change is raised here
			// by hand.
			this.Project = e.Project;
			OnPropertyChanged(nameof(Project));
		}

		private void GotoProjectPage(object obj)
		{
			m_parent.GotoProjectPage();
		}

		private void Logout(object obj)
		{
			// The logout call is not awaited, so navigation to the login page happens right away,
			// whatever the outcome of logout.
			m_parent.AuthService.LogoutAsync();
			m_parent.GotoLoginPage();
		}

		private void OpenModelPage(object obj)
		{
			m_importPage ??= new Views.ImportModelPage(this);

			SubScene = m_importPage;
			SetMark();
		}

		private void OpenArchivPage(object obj)
		{
			m_exportPage ??= new Views.ArchivPage(this);

			SubScene = m_exportPage;
			SetMark();
		}

		private void SetMark()
		{
			// Any other page type leaves the label and the lines unchanged, and ProcessLine is
			// only ever set to Hidden here. A resource value that is not a string gives a null
			// label.
			switch (SubScene)
			{
				case Views.IssuePage:
					ContainerLabel = CyritorViewModel.LanguageResource["Issues"] as string;
					IssueLine = Visibility.Visible;
					ModelLine = Visibility.Hidden;
					ArchivLine = Visibility.Hidden;
					ProcessLine = Visibility.Hidden;
					break;
				case Views.ImportModelPage:
					ContainerLabel = CyritorViewModel.LanguageResource["Models"] as string;
					ModelLine = Visibility.Visible;
					IssueLine = Visibility.Hidden;
					ArchivLine = Visibility.Hidden;
					ProcessLine = Visibility.Hidden;
					break;
				case Views.ArchivPage:
					ContainerLabel = CyritorViewModel.LanguageResource["Archiv"] as string;
					ArchivLine = Visibility.Visible;
					ModelLine = Visibility.Hidden;
					IssueLine = Visibility.Hidden;
					ProcessLine = Visibility.Hidden;
					break;
			}
		}

		private async void LoadModelFiles()
		{
			try
			{
				// A failed request is logged. The model page opens in both branches; only a non-empty
				// result replaces Models.
				var models = (await SyncService.IssueController.m_apiService.GetListAsync<RevisionDto>("model", null)).Select(x => x.ChangedFile).ToList();
				if (models.Count == 0)
				{
					OpenModelPage(null);
					return;
				}
				Models = models.ToList();
				OpenModelPage(null);
			}
			catch (Exception e)
			{
				Log.Error(e.ToString());
			}
		}

		private void SetLoadingVisibility()
		{
			// For example, IsEnabled = false gives Visible, while true gives Collapsed and frees
			// the layout space.
			LoadingVisibility = m_isEnabled ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
