/*
 * Keeps one ExportDocData row for each document the host reports. The rows are rebuilt when the
 * setup's linked-files choice changes, or when an activated view shows another set of document
 * names, and every rebuild voids the name check. A check runs each row's UploadCheckAsync in turn
 * and sets IsNameChecked. Export requires a passed check, has the host write IFC files into a
 * fresh temporary folder, then runs each row's ExportDocAsync, whose uploads add ExportHistories
 * rows through SetNewExportHistory. Both commands disable the parent page until they finish, and
 * Dispose unhooks from the host and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Threading;
using Cyritor.Commands;
using Cyritor.Models;
using Cyritor.Services;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Shared.Descriptors;
using Cyritor.Shared.DocumentVersion;
using Cyritor.Views;

namespace Cyritor.ViewModels
{
    /// <summary>
    /// Exports the host's documents to IFC with a chosen setup, checks their target names against
    /// the folders' naming schemes, and uploads them after a passing check.
    /// </summary>
    public class ExportModelViewModel : BaseViewModel
    {
        private const string TITLE = "Cyritor";

        private readonly ContainerPageViewModel m_parent;
        private readonly SyncService m_syncService;
        private readonly Dispatcher m_dispatcher;

        private IfcConfigInfo m_selectedIfcConfig;
        private ObservableCollection<ExportDocData> m_exportDocDatas = new();
        private ObservableCollection<NamingCheckInfo> m_namingCheckInfos = new();
        private bool m_isNameChecked;
        /// <summary>
        /// Row names in host order, kept for the comparison in OnViewActivated.
        /// </summary>
        private List<string> m_docNames = new();

        public ICommand CheckNameCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand SetUpModelCommand { get; }

        public IReadOnlyList<IfcConfigInfo> IfcConfigs { get; }

        public IReadOnlyList<LabelDto> Disciplines { get; }
        public IReadOnlyList<LabelDto> Buildings { get; }
        public IReadOnlyList<LabelDto> Floors { get; }

        /// <summary>
        /// Name of the document whose labels SetUpModelWnd is asking for.
        /// </summary>
        public string ModelName { get; private set; }

        /// <summary>
        /// The folder the host writes the IFC files of the running export into.
        /// </summary>
        public string ExportFolder { get; private set; }

        public ObservableCollection<ExportHistory> ExportHistories { get; } = new();

        /// <summary>
        /// A setup with another linked-files choice rebuilds the document list.
        /// </summary>
        public IfcConfigInfo SelectedIfcConfig
        {
            get => m_selectedIfcConfig;
            set
            {
                // Example: a setup without linked files replaced by one with them reloads the
                // rows; two setups that both export them do not. Going from null to any setup also
                // reloads, since null differs from either bool.
                bool reload = m_selectedIfcConfig?.ExportLinkedFiles != value?.ExportLinkedFiles;
                m_selectedIfcConfig = value;
                OnPropertyChanged(nameof(SelectedIfcConfig));
                if (reload)
                {
                    LoadExportDocDatas();
                }
            }
        }

        public ObservableCollection<ExportDocData> ExportDocDatas
        {
            get => m_exportDocDatas;
            private set
            {
                m_exportDocDatas = value;
                OnPropertyChanged(nameof(ExportDocDatas));
            }
        }

        public ObservableCollection<NamingCheckInfo> NamingCheckInfos
        {
            get => m_namingCheckInfos;
            private set
            {
                m_namingCheckInfos = value;
                OnPropertyChanged(nameof(NamingCheckInfos));
            }
        }

        /// <summary>
        /// True only after a name check in which every document passed; export needs it.
        /// </summary>
        public bool IsNameChecked
        {
            get => m_isNameChecked;
            private set
            {
                m_isNameChecked = value;
                OnPropertyChanged(nameof(IsNameChecked));
            }
        }

        public ExportModelViewModel(ContainerPageViewModel parent)
        {
            m_parent = parent;
            m_syncService = parent.SyncService;
            // Uploads report their history from pool threads; rows are added on this thread.
            m_dispatcher = Dispatcher.CurrentDispatcher;
            Disciplines = parent.DisciplineDtos;
            Buildings = parent.BuildingDtos;
            Floors = parent.FloorDtos;

            CheckNameCommand = new RelayCommand<object>(OnCheckName);
            ExportCommand = new RelayCommand<object>(OnExport);
            SetUpModelCommand = new RelayCommand<ExportDocData>(OnSetUpModel);

            IfcConfigs = CyritorViewModel.AppMain.GetIFCExportConfigurationInfos();
            // The field is set directly so that the setter's reload does not run;
            // LoadExportDocDatas below loads the rows once.
            m_selectedIfcConfig = IfcConfigs.FirstOrDefault();
            LoadExportDocDatas();

            // Removed in Dispose; until then the host keeps calling OnViewActivated on this
            // object.
            CyritorViewModel.AppMain.ViewActivated += OnViewActivated;
        }

        /// <summary>
        /// Voids the last name check, so the names have to be checked again before export.
        /// </summary>
        public void ResetNameCheckResult()
        {
            IsNameChecked = false;
            // A new collection rather than Clear, so the setter raises the change for the bound
            // view.
            NamingCheckInfos = new ObservableCollection<NamingCheckInfo>();
        }

        public void SetNewExportHistory(DocumentVersionDto document)
        {
            var history = new ExportHistory
                          {
                              Name = document.Name,
                              Version = document.VersionNumber,
                              ExportedDate = document.CreationDate.ToLocalTime()
                          };
            // Invoke waits until the row is inserted, so it is in ExportHistories when this method
            // returns; the newest rows go first.
            m_dispatcher.Invoke(() => ExportHistories.Insert(0, history));
        }

        public void Dispose()
        {
            CyritorViewModel.AppMain.ViewActivated -= OnViewActivated;
            DeleteExportFolder();
        }

        private IReadOnlyList<RevitDocInfo> GetRevitDocInfos()
        {
            // Without a setup, linked files are left out.
            bool containLinkFiles = SelectedIfcConfig?.ExportLinkedFiles ?? false;
            return CyritorViewModel.AppMain.GetRevitFileInfosInProject(containLinkFiles);
        }

        private void LoadExportDocDatas()
        {
            SetExportDocDatas(GetRevitDocInfos());
        }

        private void SetExportDocDatas(IReadOnlyList<RevitDocInfo> docInfos)
        {
            m_docNames = docInfos.Select(d => d.Name).ToList();
            ExportDocDatas = new ObservableCollection<ExportDocData>(
                docInfos.Select(d => new ExportDocData(d, m_parent.FolderDatas, m_syncService, this)));
            ResetNameCheckResult();
        }

        /// <summary>
        /// The rows are rebuilt only when the host now holds other documents, so edited names
        /// survive a change of view within the same documents.
        /// </summary>
        private void OnViewActivated(object sender, EventArgs e)
        {
            var docInfos = GetRevitDocInfos();
            // The comparison is by name and order, so [A, B] becoming [B, A] also rebuilds the
            // rows and voids the check.
            if (!docInfos.Select(d => d.Name).SequenceEqual(m_docNames))
            {
                SetExportDocDatas(docInfos);
            }
        }

        /// <summary>
        /// Asks SetUpModelWnd for the labels when a document is marked for auto import; a
        /// cancelled window removes the mark again.
        /// </summary>
        private void OnSetUpModel(ExportDocData doc)
        {
            if (doc is null)
            {
                return;
            }

            if (!doc.IsAutoImported)
            {
                // Clearing the mark also clears the labels chosen for it.
                doc.Discipline = null;
                doc.Building = null;
                doc.Floor = null;
                return;
            }

            // The window preselects the first label of each list.
            if (!Disciplines.Any() || !Buildings.Any() || !Floors.Any())
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["NoLabelsForAutoImport"] as string);
                doc.IsAutoImported = false;
                return;
            }

            // Set before the window is built, since the window gets this view model.
            ModelName = doc.FileName;
            var wnd = new SetUpModelWnd(this);
            // A closed window or an unexpected DataContext counts as cancelled.
            if (wnd.ShowDialog() == true && wnd.DataContext is SetupModelWndViewModel setup)
            {
                doc.Discipline = setup.Discipline;
                doc.Building = setup.Building;
                doc.Floor = setup.Floor;
            }
            else
            {
                doc.IsAutoImported = false;
            }
        }

        private async void OnCheckName(object obj)
        {
            // Resetting first means that a check which stops early or fails leaves export blocked.
            ResetNameCheckResult();
            if (!ExportDocDatas.Any())
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["NoExportDocuments"] as string);
                return;
            }

            // Every row needs a target folder before any row is checked.
            if (ExportDocDatas.Any(d => d.SelectedFolder is null))
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["SelectExportFolder"] as string);
                return;
            }

            m_parent.IsEnabled = false;
            try
            {
                List<NamingCheckInfo> infos = new();
                // Rows are checked one at a time, over a copy of the list taken before the first
                // await.
                foreach (var doc in ExportDocDatas.ToList())
                {
                    await doc.UploadCheckAsync();
                    infos.Add(new NamingCheckInfo(doc.PrecheckResult, doc.FileName));
                }

                NamingCheckInfos = new ObservableCollection<NamingCheckInfo>(infos);
                // Example: three rows with one failing give false, and export stays blocked until
                // a new check passes.
                IsNameChecked = infos.All(i => i.AllSuccess);
            }
            catch (Exception ex) when (ex is ApiRequestException or HttpRequestException)
            {
                // Only API and HTTP failures are caught; IsNameChecked stays false from the reset
                // above.
                Log.Error(ex.ToString());
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["NameCheckFailed"] as string);
            }
            finally
            {
                m_parent.IsEnabled = true;
            }
        }

        /// <summary>
        /// The host writes the IFC files into a new folder, then each document is uploaded while
        /// a ProgressWnd shows the progress. The check is voided afterwards, as the versions it
        /// predicted are taken now.
        /// </summary>
        private async void OnExport(object obj)
        {
            if (!IsNameChecked)
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["CheckNamesFirst"] as string);
                return;
            }

            if (SelectedIfcConfig is null)
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["SelectIfcSetup"] as string);
                return;
            }

            var docs = ExportDocDatas.ToList();
            // The history count before the loop shows afterwards how many documents were uploaded.
            int historyCount = ExportHistories.Count;
            ProgressWnd progressWnd = null;
            m_parent.IsEnabled = false;
            try
            {
                // Only one export folder exists at a time: the previous one is removed, and each
                // export gets a new unique folder.
                DeleteExportFolder();
                ExportFolder = Path.Combine(Path.GetTempPath(), "Cyritor", "IfcExport", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(ExportFolder);
                // The host writes all IFC files before the progress window opens and before any
                // upload starts.
                CyritorViewModel.AppMain.SaveIfcFile(this);

                progressWnd = new ProgressWnd(CyritorViewModel.LanguageResource["Uploading"] as string, m_syncService.IssueController);
                progressWnd.Show();
                foreach (var doc in docs)
                {
                    // Documents go one at a time; a document that adds no history row lowers the
                    // count below.
                    await doc.ExportDocAsync(ExportFolder);
                }

                // ExportDocAsync adds a history row for each document it uploaded.
                int uploaded = ExportHistories.Count - historyCount;
                // Example: three documents, with five rows before and seven after, give uploaded
                // 2, so the incomplete message reads with count 2 and total 3.
                string text = uploaded == docs.Count
                    ? CyritorViewModel.LanguageResource["ExportSucceed"] as string
                    : (CyritorViewModel.LanguageResource["ExportIncomplete"] as string)
                        .Replace("{{count}}", uploaded.ToString())
                        .Replace("{{total}}", docs.Count.ToString());
                CyritorViewModel.AppMain.VisoMessage(TITLE, text);
            }
            catch (Exception ex)
            {
                // Any exception ends the loop; documents uploaded before it stay uploaded and stay
                // in the history.
                Log.Error(ex.ToString());
                CyritorViewModel.AppMain.VisoMessage(TITLE, $"{CyritorViewModel.LanguageResource["ExportFailed"]} {ex.Message}");
            }
            finally
            {
                // progressWnd is still null when the failure came before the window opened.
                progressWnd?.Close();
                m_parent.IsEnabled = true;
                // The check is voided even after a failure.
                ResetNameCheckResult();
            }
        }

        private void DeleteExportFolder()
        {
            // There is nothing to do before the first export, or once the folder is gone.
            if (string.IsNullOrEmpty(ExportFolder) || !Directory.Exists(ExportFolder))
            {
                return;
            }

            try
            {
                Directory.Delete(ExportFolder, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed delete is only logged, and the folder stays on disk.
                Log.Warning(ex.ToString());
            }

            // Cleared even after a failed delete, so the next export makes a new folder rather
            // than reusing this one.
            ExportFolder = null;
        }
    }
}
