// Stands in for the design tool: its main window, the panel beside a view of the open model.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyritor.Models;
using Cyritor.Views;

namespace Cyritor.Host;

public class HostWindow : Window
{
    private readonly HostAppMain m_appMain;
    private readonly ListBox m_highlighted = new() { Height = 120 };
    private readonly ListBox m_importedFiles = new() { Height = 120 };
    private readonly TextBlock m_view = new() { TextWrapping = TextWrapping.Wrap };

    public HostWindow(HostAppMain appMain, UIElement panel)
    {
        m_appMain = appMain;
        Title = $"Design tool stand-in - {appMain.GetProjectName()}";
        Width = 1280;
        Height = 860;

        // The components list is the selection the panel reads.
        var components = new ListBox { SelectionMode = SelectionMode.Extended, Height = 200, ItemsSource = appMain.Model.Components };
        foreach (var id in appMain.Selection)
        {
            var component = appMain.FindComponent(id);
            if (component is not null)
            {
                components.SelectedItems.Add(component);
            }
        }
        components.SelectionChanged += (s, e) =>
            appMain.Select(components.SelectedItems.Cast<HostComponent>().Select(c => c.IfcGuid));

        var side = new StackPanel { Width = 360, Margin = new Thickness(8) };
        side.Children.Add(Heading("Components (selection)"));
        side.Children.Add(components);
        side.Children.Add(Heading("Highlighted"));
        side.Children.Add(m_highlighted);
        side.Children.Add(Heading("View"));
        side.Children.Add(m_view);
        side.Children.Add(Heading("Imported files"));
        side.Children.Add(m_importedFiles);
        // A property of an imported IFC file that matched none of the selected component's
        // properties: the design tool asks the panel for a new property name.
        var newProperty = new Button { Content = "New property for an unmatched IFC property", Margin = new Thickness(0, 8, 0, 0) };
        newProperty.Click += (s, e) =>
        {
            var process = new ImportProcessResult { Error = ImportError.NotMatched, GlobalId = appMain.Selection.FirstOrDefault(), PropertyName = "FireRating" };
            process.RevitPropertyNames.AddRange(new[] { "Comments", "Mark" });
            if (new NewPropertyWnd(process) { Owner = this }.ShowDialog() == true)
            {
                m_view.Text += $"\nNew property: {process.NewPropertyName}";
            }
        };
        side.Children.Add(newProperty);

        var content = new DockPanel();
        var sideScroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(sideScroll, Dock.Right);
        content.Children.Add(sideScroll);
        content.Children.Add(panel);
        Content = content;

        appMain.Changed += (s, e) => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    private void Refresh()
    {
        m_highlighted.ItemsSource = m_appMain.Highlighted
                                             .Select(id => m_appMain.FindComponent(id)?.ToString() ?? id)
                                             .ToList();
        m_importedFiles.ItemsSource = m_appMain.ImportedFiles.ToList();
        var shown = string.IsNullOrEmpty(m_appMain.ShownViewpoint) ? string.Empty : $"Viewpoint of \"{m_appMain.ShownViewpoint}\"\n";
        m_view.Text = $"{shown}Camera: {m_appMain.Model.Camera}\n" +
                      $"Basis: {m_appMain.ViewpointBasis}, mode: {m_appMain.ViewpointVisualMode}";
    }

    private static TextBlock Heading(string text)
    {
        return new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
    }
}
