/*
 * Shows the issue filter page, handing the filter settings, query id, issue page view model and
 * source names unchanged to a new IssueFilterViewModel that it binds to.
 */
using System.Windows.Controls;
using Cyritor.Shared;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for IssueFilterScene.xaml
    /// </summary>
    public partial class IssueFilterScene : Page
    {
        public IssueFilterScene(Shared.Filters.IssueFilterSettingsDto filterData, string queryId, IssuePageViewModel parent, string[] sources)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            // The arguments are passed in the same order they arrive.
            IssueFilterViewModel vm = new IssueFilterViewModel(filterData, queryId, parent, sources);
            this.DataContext = vm;

        }
    }
}
