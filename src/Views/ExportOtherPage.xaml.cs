/*
 * Shows the other-formats export page bound to a new ExportOtherViewModel over the parent
 * container, and disposes that view model when OnDispose runs.
 */
using System.Windows;
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ExportOtherPage.xaml
    /// </summary>
    public partial class ExportOtherPage : Page
    {
        public ExportOtherPage(ContainerPageViewModel parent)
        {
            InitializeComponent();
            // The shared language dictionary is merged so the page's localized resource lookups
            // resolve.
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            ExportOtherViewModel vm = new ExportOtherViewModel(parent);
            this.DataContext = vm;
        }

        /// <summary>
        /// Disposes the same view model the constructor stored in DataContext.
        /// </summary>
        private void OnDispose(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ExportOtherViewModel).Dispose();
        }
    }
}
