/*
 * A confirmation dialog with localized text whose default button closes it with a true result.
 */
using System.Windows;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for CancelWindow.xaml
    /// </summary>
    public partial class CancelWindow : Window
    {
        public CancelWindow()
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
        }

        private void OnClickDefault(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }
    }
}
