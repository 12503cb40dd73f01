/*
 * Lets the user build rows, each naming a model by discipline, building, floor and creation date
 * taken from the parent's model list, then downloads the chosen files into a per-project folder
 * and hands them to the application for import. Picking all three labels fills a row's dates
 * newest first and resolves that date's name, file id, extension and version; picking another date
 * resolves again. The sync service's ModelUpdated event refreshes the date list of every matching
 * row and marks it as updated. Import keeps complete rows, collapses rows that share a FileId,
 * fetches the files with the parent disabled, and then shows feedback and imports on the UI
 * context.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyritor.Commands;
using Cyritor.Controller;
using Cyritor.Events;
using Cyritor.Services;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;

namespace Cyritor.ViewModels
{
    /// <summary>
    /// One selection row: its label picks, the dates available for those picks, and the file data
    /// resolved for the chosen date.
    /// </summary>
    public class ImportModelData : BaseViewModel
    {
        private ObservableCollection<int> m_versions;
        private int m_version;
        private LabelDto m_discipline;
        private LabelDto m_building;
        private LabelDto m_floor;
        private int m_index;
        private string m_name;
        private bool m_isDisciplineAlone;
        private bool m_isBuildingAlone;
        private bool m_isFloorAlone;
        private DateTime m_creationDate;
        private ObservableCollection<DateTime> m_creationDates;
        /// <summary>
        /// Starts hidden, becomes visible when ModelUpdated matches this row, and is hidden again
        /// once the row is fetched for import.
        /// </summary>
        private Visibility m_updatedVisibility = Visibility.Hidden;

        /// <summary>
        /// Empty, or equal to ObjectId.Empty as text, means the row has no file and is skipped when
        /// fetching.
        /// </summary>
        public string FileId { get; set; }

        public string FileExtension { get; set; }

        /// <summary>
        /// The row's 1-based position in Models; OnRemoveModel relies on it matching the row's
        /// actual position.
        /// </summary>
        public int Index
        {
            get { return m_index; }
            set
            {
                m_index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        public Visibility UpdatedVisibility
        {
            get { return m_updatedVisibility; }
            set
            {
                m_updatedVisibility = value;
                OnPropertyChanged(nameof(UpdatedVisibility));
            }
        }

        public LabelDto Discipline
        {
            get { return m_discipline; }
            set
            {
                m_discipline = value;
                OnPropertyChanged(nameof(Discipline));
            }
        }

        public LabelDto Building
        {
            get { return m_building; }
            set
            {
                m_building = value;
                OnPropertyChanged(nameof(Building));
            }
        }

        public LabelDto Floor
        {
            get { return m_floor; }
            set
            {
                m_floor = value;
                OnPropertyChanged(nameof(Floor));
            }
        }

        public int Version
        {
            get { return m_version; }
            set
            {
                m_version = value;
                OnPropertyChanged(nameof(Version));
            }
        }

        public ObservableCollection<int> Versions
        {
            get { return m_versions; }
            set
            {
                m_versions = value;
                OnPropertyChanged(nameof(Versions));
            }
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Set when this label has a single option, or when the row is closed off by OnAddModel.
        /// </summary>
        public bool IsDisciplineAlone
        {
            get { return m_isDisciplineAlone; }
            set
            {
                m_isDisciplineAlone = value;
                OnPropertyChanged(nameof(IsDisciplineAlone));
            }
        }

        public bool IsBuildingAlone
        {
            get { return m_isBuildingAlone; }
            set
            {
                m_isBuildingAlone = value;
                OnPropertyChanged(nameof(IsBuildingAlone));
            }
        }

        public bool IsFloorAlone
        {
            get { return m_isFloorAlone; }
            set
            {
                m_isFloorAlone = value;
                OnPropertyChanged(nameof(IsFloorAlone));
            }
        }

        public DateTime CreationDate
        {
            get { return m_creationDate; }
            set
            {
                m_creationDate = value;
                OnPropertyChanged(nameof(CreationDate));
            }
        }

        public ObservableCollection<DateTime> CreationDates
        {
            get { return m_creationDates; }
            set
            {
                m_creationDates = value;
                OnPropertyChanged(nameof(CreationDates));
            }
        }

        public ImportModelData(int index)
        {
            Index = index;
        }

        /// <summary>
        /// All three labels must be chosen before IsSameKind can compare their Ids.
        /// </summary>
        public bool IsAddable()
        {
            return Discipline != null && Building != null && Floor != null;
        }

        public bool IsSameKind(string disciplineId, string buildingId, string floorId)
        {
            if (!IsAddable())
                return false;

            // The three Ids are compared case-insensitively.
            return Discipline.Id.Equals(disciplineId, StringComparison.InvariantCultureIgnoreCase) && Building.Id.Equals(buildingId, StringComparison.InvariantCultureIgnoreCase) && Floor.Id.Equals(floorId, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    public class ImportModelViewModel : BaseViewModel
    {
        private readonly ContainerPageViewModel m_parent;
        private readonly SyncService m_syncService;
        private ObservableCollection<ImportModelData> m_models;
        private List<string> m_files;
        private readonly IssueController m_controller;

        public IReadOnlyList<LabelDto> Disciplines { get; private set; }

        public IReadOnlyList<LabelDto> Buildings { get; private set; }

        public IReadOnlyList<LabelDto> Floors { get; private set; }

        public ICommand SelectionChangedCommand { get; }

        public ICommand AddModelCommand { get; }

        public ICommand RemoveModelCommand { get; }

        public ICommand VersionChangedCommand { get; }

        public ICommand ImportModelCommand { get; }

        public ObservableCollection<ImportModelData> Models
        {
            get { return m_models; }
            private set
            {
                m_models = value;
                OnPropertyChanged(nameof(Models));
            }
        }

        public ImportModelViewModel(ContainerPageViewModel parent)
        {
            m_parent = parent;
            m_syncService = parent.SyncService;
            m_controller = parent.SyncService.IssueController;
            SelectionChangedCommand = new RelayCommand<ImportModelData>(OnChangedMetaData);
            AddModelCommand = new RelayCommand<object>(OnAddModel);
            RemoveModelCommand = new RelayCommand<ImportModelData>(OnRemoveModel);
            VersionChangedCommand = new RelayCommand<ImportModelData>(OnChangedVersion);
            ImportModelCommand = new RelayCommand<object>(ImportModelAsync);
            m_syncService.ModelUpdated += OnModelUpdated;
            Initialize();
        }

        private void OnModelUpdated(object sender, UpdateModelEventArgs e)
        {
            // Only the first model in the event is used to decide which rows match.
            if (e.Models == null || !e.Models.Any())
                return;

            var model = e.Models.First();
            string disciplineId = model.Discipline;
            string buildingId = model.Building;
            string floorId = model.Floor;

            Models.ToList().ForEach(row =>
            {
                if (row.IsSameKind(disciplineId, buildingId, floorId))
                {
                    // Only the date list is replaced here; the selected CreationDate and the
                    // resolved name keep their current values.
                    row.CreationDates = new ObservableCollection<DateTime>(GetCreationDates(disciplineId, buildingId, floorId));
                    if (row.IsAddable())
                        row.UpdatedVisibility = Visibility.Visible;
                }
            });
        }

        private void Initialize()
        {
            GetLabelDtos();
            // InsertModel reads the label list counts, so GetLabelDtos must run first.
            InsertModel();
            // The project folder has to exist before any download is moved into it by
            // GetModelPath/MoveDownloadedFile.
            CreateRevitFolder();
        }

        private void GetLabelDtos()
        {
            Disciplines = m_parent.DisciplineDtos;
            Buildings = m_parent.BuildingDtos;
            Floors = m_parent.FloorDtos;
        }

        private void InsertModel()
        {
            if (Models == null)
                Models = new ObservableCollection<ImportModelData>();

            // The index is one past the current row count; with two rows, the new row gets index
            // 3.
            ImportModelData newModel = new(Models.Count + 1);
            // A label with exactly one option is preselected and flagged as alone.
            if (Disciplines.Count == 1)
            {
                newModel.IsDisciplineAlone = true;
                newModel.Discipline = Disciplines[0];
            }

            if (Buildings.Count == 1)
            {
                newModel.IsBuildingAlone = true;
                newModel.Building = Buildings[0];
            }

            if (Floors.Count == 1)
            {
                newModel.IsFloorAlone = true;
                newModel.Floor = Floors[0];
            }

            // This runs before Add, so when all three labels are preset the row already has its
            // dates and name when it appears.
            OnChangedMetaData(newModel);
            Models.Add(newModel);
        }

        private void OnChangedMetaData(ImportModelData model)
        {
            if (model.IsAddable())
            {
                model.CreationDates = new ObservableCollection<DateTime>(GetCreationDates(model.Discipline.Id, model.Building.Id, model.Floor.Id));
                // The list is sorted newest first, so the newest date is selected. With no
                // matching dates the Name is cleared, which keeps the row out of both Add and
                // Import.
                if (model.CreationDates.Any())
                {
                    model.CreationDate = model.CreationDates[0];
                    OnChangedVersion(model);
                }
                else
                {
                    model.Name = string.Empty;
                }
            }
        }

        private List<DateTime> GetCreationDates(string disciplineId, string buildingId, string floorId)
        {
            List<DateTime> creationDates = new();
            // Dates are collected from every parent model that reports the same discipline,
            // building and floor.
            m_parent.Models.ForEach(model =>
            {
                if (model.IsSameKind(disciplineId, buildingId, floorId))
                    creationDates.Add(model.CreationDate);
            });
            // This is a descending sort: [Jan 1, Mar 1] becomes [Mar 1, Jan 1].
            creationDates.Sort((a, b) => b.CompareTo(a));

            return creationDates;
        }

        private void OnAddModel(object obj)
        {
            if (Models.Any())
            {
                var model = Models.Last();
                // The last row must be complete and have a resolved name before another row is
                // added. It then gets all three alone flags, the same ones used for single-option
                // labels.
                if (model.IsAddable() && !string.IsNullOrEmpty(model.Name))
                {
                    model.IsDisciplineAlone = true;
                    model.IsBuildingAlone = true;
                    model.IsFloorAlone = true;
                    InsertModel();
                }
                else
                {
                    string text = CyritorViewModel.LanguageResource["ModelSelectFeedback"] as string;
                    CyritorViewModel.AppMain.VisoMessage("Cyritor", text);
                }
            }
            else
            {
                InsertModel();
            }
        }

        private void OnRemoveModel(ImportModelData model)
        {
            // Every row after the removed one moves down by one. Removing row 2 of 3 changes
            // Models[2] from index 3 to 2, then RemoveAt(1) deletes row 2.
            for (int i = model.Index; i < Models.Count; i++)
                Models[i].Index = Models[i].Index - 1;

            Models.RemoveAt(model.Index - 1);
        }

        private void OnChangedVersion(ImportModelData model)
        {
            m_parent.Models.ForEach(f =>
            {
                // If several parent models match, the last one in the list wins.
                if (model.IsSameKind(f.Discipline, f.Building, f.Floor) && model.CreationDate == f.CreationDate)
                {
                    model.Name = f.Name;
                    model.FileId = f.FileId;
                    // FileInfo.Extension includes the dot, so "a.rvt" gives ".rvt".
                    model.FileExtension = GetFileExtension(f.FileName);
                    model.Version = f.Version;
                }
            });
        }

        private string GetFileExtension(string fileName)
        {
            FileInfo fileInfo = new(fileName);
            return fileInfo.Extension;
        }

        private async void ImportModelAsync(object obj)
        {
            // Rows that share a FileId, compared ignoring case, collapse to the first one through
            // ModelComparer.
            IEnumerable<ImportModelData> models = Models
                .Where(m => m.IsAddable() && !string.IsNullOrEmpty(m.Name))
                .Distinct(new ModelComparer());

            if (!models.Any())
            {
                string text = CyritorViewModel.LanguageResource["NoSelectedModels"] as string;
                CyritorViewModel.AppMain.VisoMessage("Cyritor", text);
                return;
            }

            // The parent stays disabled during the fetch and is enabled again in the continuation,
            // whatever the outcome.
            m_parent.IsEnabled = false;
            // The continuation runs on the synchronization context captured here.
            // FetchModelFilesAsync catches its own exceptions, so r.Result is false rather than
            // faulted on failure, and in that case no feedback or import happens.
            await FetchModelFilesAsync(models).ContinueWith(r =>
             {
                 m_parent.IsEnabled = true;
                 if (r.Result)
                 {
                     ShowImportUserFeedback();
                     ImportModels(m_files);
                 }
             }, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
        }

        private async Task<bool> FetchModelFilesAsync(IEnumerable<ImportModelData> models)
        {
            List<string> files = new();
            try
            {
                foreach (ImportModelData model in models)
                {
                    model.UpdatedVisibility = Visibility.Hidden;
                    string fileId = model.FileId;
                    // Rows without a usable file id are skipped without any message.
                    if (string.IsNullOrEmpty(fileId) || string.Equals(fileId, ObjectId.Empty.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    string filePath = GetModelPath(model);
                    // A file already present under the computed name is reused without downloading
                    // it again.
                    if (File.Exists(filePath))
                        files.Add(filePath);
                    else
                    {
                        // The controller returns a local path, and the file there is moved into
                        // the project folder. If nothing exists at that path, the row is left out.
                        string sourcePath = await m_controller.GetModelPathAsync(fileId).ConfigureAwait(false);
                        if (MoveDownloadedFile(filePath, sourcePath))
                        {
                            files.Add(filePath);
                        }
                    }
                }
                // m_files is replaced only on success; on an exception the list is not updated and
                // the import does not run.
                m_files = files;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return false;
            }
        }

        private void ShowImportUserFeedback()
        {
            string text = CyritorViewModel.LanguageResource["ModelImportFeedback"] as string;
            CyritorViewModel.AppMain.VisoMessage("Cyritor", text);
        }

        private void ImportModels(List<string> filePaths)
        {
            // An empty list imports nothing and does not switch pages, although the feedback
            // message was already shown.
            if (!filePaths.Any())
                return;

            CyritorViewModel.AppMain.ImportModels(filePaths, m_syncService);
            m_parent.OpenIssuePage(null);
        }

        private bool MoveDownloadedFile(string dest, string source)
        {
            if (File.Exists(source))
            {
                // An exception here propagates to FetchModelFilesAsync's catch and aborts the
                // whole fetch.
                File.Move(source, dest);
                return true;
            }

            return false;
        }

        private string GetModelPath(ImportModelData file)
        {
            // The name is built from Name, Version and extension: "Wall", version 3, ".rvt" gives
            // "Wall_V3.rvt" under Revit Files, then the project id.
            string fileName = $"{file.Name}_V{file.Version}{file.FileExtension}";
            return Path.Combine(CyritorViewModel.AppMain.AppPath, "Revit Files", m_parent.Project.Id, fileName);
        }

        private void CreateRevitFolder()
        {
            var revitFiles = Path.Combine(CyritorViewModel.AppMain.AppPath, "Revit Files");
            if (!Directory.Exists(revitFiles))
                Directory.CreateDirectory(revitFiles);

            var projectFolder = Path.Combine(revitFiles, m_parent.Project.Id);
            if (!Directory.Exists(projectFolder))
                Directory.CreateDirectory(projectFolder);
        }
    }

    /// <summary>
    /// Makes two rows equal when their FileIds match ignoring case; used only to remove duplicate
    /// rows before import.
    /// </summary>
    class ModelComparer : IEqualityComparer<ImportModelData>
    {
        public bool Equals(ImportModelData x, ImportModelData y)
        {
            return x.FileId.Equals(y.FileId, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(ImportModelData obj)
        {
            return obj.FileId.GetHashCode();
        }
    }
}
