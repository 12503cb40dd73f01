/*
 * A user control that shows one IssueHistory entry, given through the History dependency property,
 * whose default is null until something sets it.
 */
using System.Windows;
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor.Resources.IssueHistoryItem
{
    /// <summary>
    /// Interaction logic for IssueHistoryItem.xaml
    /// </summary>
    public partial class IssueHistoryItem : UserControl
    {
        public static readonly DependencyProperty HistoryProperty
            = DependencyProperty.Register(
                nameof(History),
                typeof(IssueHistory),
                typeof(IssueHistoryItem),
                new PropertyMetadata());

        public IssueHistory History
        {
            get { return (IssueHistory)GetValue(HistoryProperty); }
            set { SetValue(HistoryProperty, value); }
        }

        public IssueHistoryItem()
        {
            InitializeComponent();
            // This is merged after InitializeComponent, so DynamicResource lookups find the
            // language strings, but StaticResource lookups made while the XAML loads do not.
            Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
        }
    }
}
