/*
 * Shows one issue's details, passing the issue page view model, API service, issue, user and
 * current collaborator straight into an IssueDetailViewModel and binding to it.
 */
using System.Windows.Controls;
using Cyritor.ViewModels;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.Shared.Interfaces.Services;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for IssueDetailScene.xaml
    /// </summary>
    public partial class IssueDetailScene : Page
    {
        public IssueDetailScene(IssuePageViewModel parent, IApiService apiService, Issue issue, UserDto user, CollaboratorDto currentCollaborator)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            // The page keeps no state of its own, and all detail behaviour lives in this view
            // model.
            IssueDetailViewModel vm = new IssueDetailViewModel(parent, apiService, issue, user, currentCollaborator);
            this.DataContext = vm;

        }
    }
}
