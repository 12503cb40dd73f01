/*
 * Shows the model export page bound to a new ExportModelViewModel over the parent container, and
 * disposes that view model when OnDispose runs.
 */
using System.Windows;
using System.Windows.Controls;
using Cyritor.Shared;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ExportModelPage.xaml
    /// </summary>
    public partial class ExportModelPage : Page
    {
        public ExportModelPage(ContainerPageViewModel parent)
        {
            InitializeComponent();
            // The shared language dictionary is merged after InitializeComponent, so localized
            // lookups in the page resolve against it.
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            ExportModelViewModel vm = new ExportModelViewModel(parent);
            this.DataContext = vm;
        }

        /// <summary>
        /// Disposes the same view model the constructor stored in DataContext.
        /// </summary>
        private void OnDispose(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ExportModelViewModel).Dispose();
        }
    }
}
