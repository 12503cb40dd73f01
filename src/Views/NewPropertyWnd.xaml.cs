using System.Windows;
using Cyritor.Models;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for NewPropertyWnd.xaml
    /// </summary>
    public partial class NewPropertyWnd : Window
    {
        public NewPropertyWnd(ImportProcessResult process)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
            NewPropertyViewModel vm = new NewPropertyViewModel(process);
            this.DataContext = vm;
        }

        /// <summary>
        /// The typed name is copied onto the import process before closing, so the caller reads it
        /// from the process after ShowDialog returns true. Enter leaves the box first, so the name
        /// reaches the view model as it does on a click.
        /// </summary>
        private void OnCreate(object sender, System.Windows.RoutedEventArgs e)
        {
            ((UIElement)sender).Focus();
            var vm = this.DataContext as NewPropertyViewModel;
            vm.Process.NewPropertyName = vm.NewProperty;
            this.DialogResult = true;
        }
    }
}
