/*
 * Shows the login page, which merges the shared language dictionary and binds to a new
 * LoginViewModel built from the root view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Cyritor.ViewModels;

namespace Cyritor.Views
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Page
    {
        public LoginPage(CyritorViewModel parentViewModel)
        {
            InitializeComponent();
            this.Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
            // The root view model is handed on so that the login view model can act on it.
            var vm = new LoginViewModel(parentViewModel);
            this.DataContext = vm;
        }
    }
}
