/*
 * Has the host create a plan file in the chosen format and uploads it into the chosen folder of
 * the current project. The page binds to Formats, FolderDatas, SelectedFormat and SelectedFolder;
 * SelectCommand sets the folder and ExportCommand runs OnExport. OnExport gets the file path from
 * CyritorViewModel.AppMain.CreatePlan, keeps it in m_planFile, then uploads it through the
 * parent's IssueController while a progress window shows and the parent is disabled. The previous
 * plan file is deleted before each new export and again in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using Cyritor.Class;
using Cyritor.Commands;
using Cyritor.Controller;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using Cyritor.Views;

namespace Cyritor.ViewModels
{
    /// <summary>
    /// Has the host create a plan in the chosen format and uploads it into the chosen folder.
    /// </summary>
    public class ExportOtherViewModel : BaseViewModel
    {
        private const string TITLE = "Cyritor";

        private readonly ContainerPageViewModel m_parent;
        private readonly IssueController m_controller;
        /// <summary>
        /// DWG is preselected, so an export works without the user touching the format list.
        /// </summary>
        private ExportFormat m_selectedFormat = ExportFormat.DWG;
        private FolderData m_selectedFolder;
        /// <summary>
        /// Path of the last plan file the host created; it is replaced on each export and set to
        /// null by DeletePlanFile once deletion has been tried.
        /// </summary>
        private string m_planFile;

        public ICommand SelectCommand { get; }
        public ICommand ExportCommand { get; }

        public IReadOnlyList<ExportFormat> Formats { get; } = Enum.GetValues<ExportFormat>();

        /// <summary>
        /// The container's folder tree, read when the page binds to it.
        /// </summary>
        public List<FolderData> FolderDatas => m_parent.FolderDatas;

        public ExportFormat SelectedFormat
        {
            get => m_selectedFormat;
            set
            {
                m_selectedFormat = value;
                OnPropertyChanged(nameof(SelectedFormat));
            }
        }

        public FolderData SelectedFolder
        {
            get => m_selectedFolder;
            set
            {
                m_selectedFolder = value;
                OnPropertyChanged(nameof(SelectedFolder));
            }
        }

        public ExportOtherViewModel(ContainerPageViewModel parent)
        {
            m_parent = parent;
            // The controller is read once here, so the page keeps using this instance even if the
            // parent's SyncService later returns another.
            m_controller = parent.SyncService.IssueController;
            SelectCommand = new RelayCommand<FolderData>(OnSelectData);
            ExportCommand = new RelayCommand<object>(OnExport);
        }

        /// <summary>
        /// Deletes the last plan file the host created for this page.
        /// </summary>
        public void Dispose()
        {
            DeletePlanFile();
        }

        private void OnSelectData(FolderData data)
        {
            SelectedFolder = data;
        }

        /// <summary>
        /// Checks the folder, replaces the plan file, then uploads it; each outcome ends in a
        /// message box shown through the host.
        /// </summary>
        private async void OnExport(object obj)
        {
            // Without a folder there is no target id for the upload, so the user is told and no
            // plan is created.
            if (SelectedFolder is null)
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["SelectExportFolder"] as string);
                return;
            }

            // The previous plan is removed first, so repeated exports do not leave one file per
            // click.
            DeletePlanFile();
            m_planFile = CyritorViewModel.AppMain.CreatePlan(SelectedFormat);
            // A null, empty or missing path counts as a failed creation; m_planFile keeps that
            // value, which DeletePlanFile later skips.
            if (string.IsNullOrEmpty(m_planFile) || !File.Exists(m_planFile))
            {
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource["PlanCreateFailed"] as string);
                return;
            }

            // Declared before the try so the finally block can close it; it stays null if the
            // constructor throws, which the null-conditional Close allows.
            ProgressWnd progressWnd = null;
            // The parent is disabled for the upload and re-enabled in the finally block, whether
            // the upload returns or throws.
            m_parent.IsEnabled = false;
            try
            {
                progressWnd = new ProgressWnd(CyritorViewModel.LanguageResource["Uploading"] as string, m_controller);
                progressWnd.Show();
                // Only the NetError decides the message: NoError gives the success text, any other
                // value the failure text; the second tuple item is ignored.
                var (result, _) = await m_controller.UploadDocumentAsync(
                    m_planFile, m_parent.SyncService.CurrentProject.Id, SelectedFolder.Id);
                string key = result == NetError.NoError ? "UploadSucceed" : "UploadFailed";
                CyritorViewModel.AppMain.VisoMessage(TITLE, CyritorViewModel.LanguageResource[key] as string);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the user sees only its message after
                // the localized failure text.
                Log.Error(ex.ToString());
                CyritorViewModel.AppMain.VisoMessage(TITLE, $"{CyritorViewModel.LanguageResource["UploadFailed"]} {ex.Message}");
            }
            finally
            {
                progressWnd?.Close();
                m_parent.IsEnabled = true;
            }
        }

        private void DeletePlanFile()
        {
            // Nothing to delete when no plan was created or the file is already gone; m_planFile
            // is left as it is then.
            if (string.IsNullOrEmpty(m_planFile) || !File.Exists(m_planFile))
            {
                return;
            }

            try
            {
                File.Delete(m_planFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex.ToString());
            }

            // Cleared even after a logged failure, so a file that could not be deleted is not
            // tried again.
            m_planFile = null;
        }
    }
}
