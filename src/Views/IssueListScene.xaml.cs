/*
 * Shows the issue list bound to a new IssueListViewModel and forwards mouse-wheel activity to it
 * along with the list's ScrollViewer, which it finds by searching the visual tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for IssueListScene.xaml
    /// </summary>
    public partial class IssueListScene : Page
    {
        public IssueListScene(IssuePageViewModel parent)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);

            IssueListViewModel vm = new IssueListViewModel(parent);
            this.DataContext = vm;
        }

        /// <summary>
        /// On each wheel turn, tells the view model whether the wheel moved down (a negative Delta,
        /// such as -120) and passes the viewer found inside the list.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = FindScrollViewer(this.m_listview);
            // If the list has no ScrollViewer in its visual tree, the wheel event is ignored.
            if (scrollViewer != null)
            {
                (this.DataContext as IssueListViewModel).ListenScrollEvent(e.Delta < 0, scrollViewer);
            }
        }
        /// <summary>
        /// Depth-first search that returns d itself when it is a ScrollViewer, otherwise the first
        /// match among its descendants in child order, or null if none exists.
        /// </summary>
        private ScrollViewer FindScrollViewer(DependencyObject d)
        {
            if (d is ScrollViewer) return d as ScrollViewer;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var scrollViewer = FindScrollViewer(VisualTreeHelper.GetChild(d, i));
                if (scrollViewer != null)
                    return scrollViewer;
            }

            return null;
        }

    }
}
