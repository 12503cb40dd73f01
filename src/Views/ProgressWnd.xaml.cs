/*
 * Shows a progress window with the given title, bound to a view model built from that title and an
 * issue controller.
 */
using System.Windows;
using Cyritor.Controller;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for ProgressWnd.xaml
    /// </summary>
    public partial class ProgressWnd : Window
    {
        public ProgressWnd(string title, IssueController controller)
        {
            InitializeComponent();

            // The view model also receives this window itself.
            var vm = new ProgressWndViewModel(title, controller, this);
            this.DataContext = vm;
        }
    }
}
