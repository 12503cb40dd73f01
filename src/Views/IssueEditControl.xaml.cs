/*
 * Hosts the editor for one issue, merging the shared language dictionary and binding to an
 * IssueEditViewModel built from that issue and the issue page view model.
 */
using System.Windows.Controls;
using Cyritor.Models;
using Cyritor.Shared;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for IssueEditControl.xaml
    /// </summary>
    public partial class IssueEditControl : UserControl
    {
        public IssueEditControl(Issue issue, IssuePageViewModel parent)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
            // The view model takes the issue first and the parent second, the reverse of this
            // constructor's order.
            var vm = new IssueEditViewModel(issue, parent);

            this.DataContext = vm;
        }
    }
}
