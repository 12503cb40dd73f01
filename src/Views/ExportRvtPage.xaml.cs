/*
 * Shows the RVT export page, with shared language resources merged and bound to a new
 * ExportRvtViewModel over the parent container.
 */
using System.Windows;
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ExportRvtPage.xaml
    /// </summary>
    public partial class ExportRvtPage : Page
    {
        public ExportRvtPage(ContainerPageViewModel parent)
        {
            InitializeComponent();

            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            // All export behaviour lives in this view model.
            var vm = new ExportRvtViewModel(parent);
            this.DataContext = vm;
        }
    }
}
