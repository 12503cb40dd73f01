/*
 * Loads document versions from the "documentVersion" endpoint, looks up each version's document in
 * one batch request, and exposes the result as a newest-first list next to the parent's folder
 * list. The constructor starts this load without waiting for it, so Docs stays null until both
 * requests finish. If either request throws, the error message is logged and Docs is left unset.
 * The select command only records which folder was chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Cyritor.Shared;
using Cyritor.Shared.Classes;
using System.Windows;
using Cyritor.Shared.Descriptors;
using Cyritor.Services;
using Cyritor.Commands;
using Cyritor.Models;
using Cyritor.Controller;
using Cyritor.Class;
using Cyritor.Shared.DocumentVersion;

namespace Cyritor.ViewModels
{
    public class ExportRvtViewModel : BaseViewModel
    {
        private readonly ContainerPageViewModel m_parent;
        private readonly IssueController m_controller;
        private List<FolderData> m_folderDatas = new();
        private bool m_isSetting;
        private ObservableCollection<DocData> m_docs;
        private FolderData m_selectedFolder;

        public ICommand SelectCommand { get; }

        /// <summary>
        /// Localized display names of the ExportInterval values, in the order Enum.GetNames returns
        /// them, which is sorted by the enum's underlying values.
        /// </summary>
        public IReadOnlyList<string> Intervals { get; private set; }

        public ExportInterval Interval { get; set; }

        public bool IsSetting
        {
            get { return m_isSetting; }
            set
            {
                m_isSetting = value;
                OnPropertyChanged(nameof(IsSetting));
            }
        }

        public ObservableCollection<DocData> Docs
        {
            get { return m_docs; }
            private set
            {
                m_docs = value;
                OnPropertyChanged(nameof(Docs));
            }
        }

        public List<FolderData> FolderDatas
        {
            get { return m_folderDatas; }
            private set
            {
                m_folderDatas = value;
                OnPropertyChanged(nameof(FolderDatas));
            }
        }

        public FolderData SelectedFolder
        {
            get { return m_selectedFolder; }
            set
            {
                m_selectedFolder = value;
                OnPropertyChanged(nameof(SelectedFolder));
            }
        }

        public ExportRvtViewModel(ContainerPageViewModel parent)
        {
            m_parent = parent;
            m_controller = parent.SyncService.IssueController;
            // Each enum name is used as the key into the language resource, so the position of an
            // entry here matches the position of that name in the enum.
            Intervals = Enum.GetNames(typeof(ExportInterval))
                .Select(i => CyritorViewModel.LanguageResource[i] as string)
                .ToList();
            Interval = ExportInterval.Dayly;
            SelectCommand = new RelayCommand<FolderData>(OnSelectData);
            // This is fire-and-forget: the constructor returns before any data arrives.
            InitializeAsync();
        }

        private async void InitializeAsync()
        {
            try
            {
                FolderDatas = m_parent.FolderDatas;
                List<DocumentVersionDto> docVersions = (await m_controller
                    .GetDtoByEndpointAsync<IReadOnlyList<DocumentVersionDto>>("documentVersion")
                    .ConfigureAwait(false)).ToList();
                // GetDocDatas is itself async void, so InitializeAsync ends before the documents
                // load, and GetDocDatas logs its own failures.
                GetDocDatas(docVersions);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        private async void GetDocDatas(List<DocumentVersionDto> docVersions)
        {
            try
            {
                // There is one id per version, so a document with several versions appears several
                // times in the batch request.
                var docIds = docVersions
                    .Select(d => d.DocumentId).ToArray();
                var docs = await m_controller
                    .GetDtoListAsync<DocumentDto>(docIds)
                    .ConfigureAwait(false);
                List<DocData> docDatas = new();
                docVersions.ForEach(d =>
                {
                    // SingleOrDefault throws if the reply holds two DTOs with the same Id; the
                    // exception lands in the catch and Docs is not set.
                    var document = docs.SingleOrDefault(dc => dc.Id == d.DocumentId);
                    // A version whose document was not returned is dropped from the list.
                    if (document != null)
                        docDatas.Add(new DocData
                        {
                            Name = document.NormalizedName,
                            VersionNumber = d.VersionNumber,
                            CreationDate = d.CreationDate
                        });
                });
                // OrderBy followed by Reverse puts the newest date first, and rows with equal
                // dates come out in the reverse of their original order.
                Docs = new ObservableCollection<DocData>(docDatas.OrderBy(d => d.CreationDate).Reverse());
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        private void OnSelectData(FolderData data)
        {
            SelectedFolder = data;
        }
    }
}
