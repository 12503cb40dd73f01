/*
 * Shows the project list: it merges the shared language resources, binds a new
 * ProjectListViewModel built from the parent, and disposes that view model on Unloaded.
 */
using Cyritor.ViewModels;

namespace Cyritor.Views;

public partial class ProjectPage
{
	public ProjectPage(CyritorViewModel parent)
	{
		InitializeComponent();
		Resources.MergedDictionaries.Add(CyritorViewModel.LanguageResource);
		DataContext = new ProjectListViewModel(parent);

		Unloaded += OnDispose;
	}

	private void OnDispose(object sender, System.Windows.RoutedEventArgs e)
	{
		(DataContext as ProjectListViewModel).Dispose();
	}
}
