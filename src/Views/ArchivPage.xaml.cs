/*
 * Builds the archive page, which merges the shared language dictionary and binds to a new
 * ArchivPageViewModel made from the parent container's view model.
 */
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ArchivPage.xaml
    /// </summary>
    public partial class ArchivPage : Page
    {
        public ArchivPage(ContainerPageViewModel parent)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
            // Each page instance gets its own view model.
            var vm = new ArchivPageViewModel(parent);
            this.DataContext = vm;
        }
    }
}
