/*
 * Creates the page for one project, which merges the shared language dictionary and binds to a
 * ContainerPageViewModel built from the root view model and that project.
 */
using System.Windows;
using System.Windows.Controls;
using Cyritor.Shared;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ContainerPage.xaml
    /// </summary>
    public partial class ContainerPage : Page
    {
        public ContainerPage(CyritorViewModel parent, ProjectDto project)
        {
            this.InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            // This view model type is the parent that the archive, export and import pages take in
            // their constructors.
            ContainerPageViewModel vm = new ContainerPageViewModel(parent, project);
            this.DataContext = vm;
        }
    }
}
