/*
 * Holds the export settings for one Revit document: target folder, file name and optional
 * discipline, building and floor labels. Selecting a folder starts a background load of the
 * document names already in it. UploadCheckAsync asks the server to precheck the name in the
 * selected folder. ExportDocAsync finds the exported IFC file on disk, renames it to FileName,
 * uploads it, optionally patches its labels and reports the new version to the parent. The folder
 * tree is reloaded whenever the sync service signals a folder change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Cyritor.Commands;
using Cyritor.Controller;
using Cyritor.Models;
using Cyritor.Services;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Shared.Folder;
using Cyritor.Shared.PersistDto;

namespace Cyritor.ViewModels
{
	public class ExportDocData : BaseViewModel
	{
		private readonly IssueController m_controller;
		private readonly ProjectDto m_project;
		/// <summary>
		/// The document name as received, kept so that ResetFileName and linked-document exports
		/// can still use it after FileName is edited.
		/// </summary>
		private readonly string m_linkedName;

		private readonly ExportModelViewModel m_parent;
		private string m_fileName;
		private bool m_isAutoImported;
		private LabelDto m_discipline;
		private LabelDto m_building;
		private LabelDto m_floor;

		private ObservableCollection<FolderData> m_folderDatas;
		private FolderData m_selectedFolder;
		private ObservableCollection<string> m_fileNames;

		public ICommand SelectCommand { get; }
		public DocumentUploadPrecheckResultDto PrecheckResult { get; private set; }

		public bool IsProject { get; }
		public string FileName
		{
			get => m_fileName;
			set
			{
				m_fileName = value;
				// Runs on every assignment, including the one in the constructor and the one in
				// ResetFileName.
				m_parent.ResetNameCheckResult();
				OnPropertyChanged(nameof(FileName));
			}
		}
		public bool IsAutoImported
		{
			get => m_isAutoImported;
			set
			{
				m_isAutoImported = value;
				OnPropertyChanged(nameof(IsAutoImported));
			}
		}

		public LabelDto Discipline
		{
			get => m_discipline;
			set
			{
				m_discipline = value;
				OnPropertyChanged(nameof(Discipline));
			}
		}
		public LabelDto Building
		{
			get => m_building;
			set
			{
				m_building = value;
				OnPropertyChanged(nameof(Building));
			}
		}
		public LabelDto Floor
		{
			get => m_floor;
			set
			{
				m_floor = value;
				OnPropertyChanged(nameof(Floor));
			}
		}

		public ObservableCollection<FolderData> FolderDatas
		{
			get => m_folderDatas;
			private set
			{
				m_folderDatas = value;
				OnPropertyChanged(nameof(FolderDatas));
			}
		}
		public FolderData SelectedFolder
		{
			get => m_selectedFolder;
			set
			{
				m_selectedFolder = value;
				// The name load is async void; it is started here and finishes later, after the
				// notification below.
				GetFileNamesInFolder();
				OnPropertyChanged("SelectedFolder");
			}
		}
		public ObservableCollection<string> FileNames
		{
			get => m_fileNames;
			private set
			{
				m_fileNames = value;
				OnPropertyChanged("FileNames");
			}
		}

		public ExportDocData(RevitDocInfo rvt, List<FolderData> folderDatas, SyncService syncService, ExportModelViewModel parent)
		{
			m_controller = syncService.IssueController;
			m_project = syncService.CurrentProject;

			m_linkedName = rvt.Name;
			m_parent = parent;
			FolderDatas = new ObservableCollection<FolderData>(folderDatas);
			// Only top-level folders are searched. The result is null if none is named "Shared",
			// and SingleOrDefault throws InvalidOperationException if more than one is.
			this.SelectedFolder = FolderDatas.SingleOrDefault(f => f.Name == "Shared");
			// m_parent must already be set at this point, because the FileName setter calls into
			// it.
			FileName = rvt.Name;
			IsProject = rvt.IsProject;

			SelectCommand = new RelayCommand<FolderData>(OnSelectData);

			syncService.FolderUpdated += OnFolderUpdated;
		}

		public async Task UploadCheckAsync()
		{
			// SelectedFolder must not be null here, or this line throws NullReferenceException.
			string endpoint = $"document/check?folderId={SelectedFolder.Id}";
			// ".ifc" is always appended for the check, so "Tower" is sent as "Tower.ifc" whatever
			// extension the exported file actually has.
			PrecheckResult = await m_controller.PostByEndpointAsync<DocumentUploadPrecheckResultDto, IEnumerable<string>>(
				endpoint, new string[] {FileName + ".ifc"}).ConfigureAwait(false);
		}

		public async Task ExportDocAsync(string folder)
		{
			// Project documents are looked up under the edited name, and linked documents under
			// their original name.
			string fileName = IsProject ? this.FileName : m_linkedName;
			// Takes the first top-level file with an IFC extension whose name without extension is
			// the name. For example, with the name "A", the file "AB.ifc" does not match.
			string file = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
			                       .Where(s => s.ToLower().EndsWith(".ifc") || s.ToLower().EndsWith(".ifcxml") || s.ToLower().EndsWith(".ifczip")).Where(path => Path.GetFileNameWithoutExtension(path) == fileName)
			                       .FirstOrDefault();
			// When no matching file is found, the method returns without uploading and without
			// reporting anything.
			if (string.IsNullOrEmpty(file)) return;
			// The found extension is kept. For example, "Linked.ifczip" with FileName "Tower"
			// becomes "Tower.ifczip". File.Move throws if that target already exists.
			string exportPath = Path.Combine(folder, this.FileName + Path.GetExtension(file));
			if (file != exportPath)
				File.Move(file, exportPath);
			(NetError error, IReadOnlyList<DocumentVersionDto> documents) = await m_controller.UploadDocumentAsync(exportPath, m_project.Id, SelectedFolder.Id).ConfigureAwait(false);

			// Any other error returns silently.
			if (error == NetError.NoError)
			{
				var document = documents.FirstOrDefault();
				if (document == null)
				{
					// A successful upload that returns no version is turned into an exception.
					throw new ArgumentNullException();
				}
				if (IsAutoImported)
				{
					// Discipline, Building and Floor must all be set when IsAutoImported is true,
					// or this throws NullReferenceException.
					var persistDocument = new PersistDocumentVersionDto
					                      {
						                      Id = document.Id,
						                      Discipline = Discipline.Id,
						                      Building = Building.Id,
						                      Floor = Floor.Id
					                      };
					await m_controller.PatchByEndpointAsync<DocumentVersionDto, PersistDocumentVersionDto>("documentVersion/import", persistDocument).ConfigureAwait(false);
				}
				// Because of ConfigureAwait(false) above, this call may run on a thread-pool
				// thread.
				m_parent.SetNewExportHistory(document);
			}

		}

		internal void ResetFileName()
		{
			FileName = m_linkedName;
		}
		private void OnSelectData(FolderData data)
		{
			SelectedFolder = data;

		}

		private async void GetFileNamesInFolder()
		{
			if (SelectedFolder is null)
			{
				FileNames = new ObservableCollection<string>();
				return;
			}
			try
			{

				// The folder is captured before the await, so the answer can be checked against
				// the selection that is current when it returns.
				var folder = SelectedFolder;
				var result = (await m_controller.GetDtoByEndpointAsync<IEnumerable<DocumentVersionDto>>($"documentVersion?filter=folderId eq '{folder.Id}'")).Select(d => Path.GetFileNameWithoutExtension(d.Name));
				// An answer for a folder that is no longer selected is dropped.
				if (folder != SelectedFolder) return;

				// ToHashSet removes duplicate base names; for example, versions "A.ifc" and
				// "A.rvt" both give "A", which is kept once.
				FileNames = new ObservableCollection<string>(result.ToHashSet());
			}
			catch (Exception e)
			{
				Log.Error(e.Message);
				// On failure the list is cleared, even if another folder has been selected in the
				// meantime.
				FileNames = new ObservableCollection<string>();
			}
		}

		private async void OnFolderUpdated(object sender, EventArgs e)
		{
			var folderDatas = new List<FolderData>();
			try
			{
				var allFolders = await m_controller.GetDtoByEndpointAsync<IReadOnlyList<FolderDto>>(
					$"folder?includeDescendants=true&$filter=isTopLevel eq true").ConfigureAwait(false);
				foreach (var folder in allFolders)
				{
					var folderData = GenerateFolderData(folder);
					folderDatas.Add(folderData);
				}

				// The tree is rebuilt from new objects, and SelectedFolder still points to its old
				// instance.
				FolderDatas = new ObservableCollection<FolderData>(folderDatas);
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
			}
		}

		/// <summary>
		/// Builds the same recursive copy as the container view model; a folder without children
		/// keeps Children null.
		/// </summary>
		private FolderData GenerateFolderData(FolderDto folder)
		{
			var folderData = new FolderData()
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
	}
}
