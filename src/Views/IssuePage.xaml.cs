/*
 * Shows the issue page, which merges the shared language dictionary and binds to a new
 * IssuePageViewModel built from the root view model.
 */
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for IssuePage.xaml
    /// </summary>
    public partial class IssuePage : Page
    {
        public IssuePage(CyritorViewModel parent)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
            // The issue list, detail, filter and edit views take this view model type as their
            // parent.
            var vm = new IssuePageViewModel(parent);
            this.DataContext = vm;
        }
    }
}
