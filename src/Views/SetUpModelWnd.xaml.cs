/*
 * Model setup dialog bound to a view model built from the export view model; OnFinish sets
 * DialogResult true, which closes a window shown with ShowDialog.
 */
using System.Windows;
using Cyritor.ViewModels;

namespace Cyritor.Views;

public partial class SetUpModelWnd : Window
{
	public SetUpModelWnd(ExportModelViewModel parent)
	{
		InitializeComponent();
		Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
		DataContext = new SetupModelWndViewModel(parent);
	}

	private void OnFinish(object sender, RoutedEventArgs e)
	{
		this.DialogResult = true;
	}
}
