/*
 * Shows the model import page, which merges the shared language dictionary and binds to a new
 * ImportModelViewModel over the parent container's view model.
 */
using System.Windows;
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ImportModelPage.xaml
    /// </summary>
    public partial class ImportModelPage : Page
    {
        public ImportModelPage(ContainerPageViewModel parent)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            // Each page instance gets its own view model.
            ImportModelViewModel vm = new ImportModelViewModel(parent);
            this.DataContext = vm;
        }
    }
}
