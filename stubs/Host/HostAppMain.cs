// Stands in for the design tool: the IAppMain the panel calls, over the open model of model.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using Cyritor.Class;
using Cyritor.Interface;
using Cyritor.Models;
using Cyritor.Shared.Descriptors;
using Cyritor.ViewModels;
using Cyritor.Views;

namespace Cyritor.Host;

public class HostAppMain : IAppMain
{
    private readonly HostModel m_model;
    private List<string> m_selection;
    private List<string> m_highlighted = new();
    private List<string> m_importedFiles = new();
    private string m_shownViewpoint = string.Empty;
    private Window? m_issueWindow;

    /// <summary>
    /// Language from --language or CYRITOR_LANGUAGE ("German"/"de", else English); AppPath from
    /// --app-path or CYRITOR_APP_PATH, else a folder under LocalApplicationData.
    /// </summary>
    public HostAppMain(string[] args)
    {
        var language = HostArgs.Get(args, "--language", "CYRITOR_LANGUAGE") ?? string.Empty;
        Language = language.StartsWith("de", StringComparison.OrdinalIgnoreCase)
                   || language.Equals(nameof(Language.German), StringComparison.OrdinalIgnoreCase)
            ? Language.German
            : Language.English;
        var appPath = HostArgs.Get(args, "--app-path", "CYRITOR_APP_PATH");
        AppPath = appPath is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyritor", "Host")
            : Path.GetFullPath(appPath);
        Directory.CreateDirectory(AppPath);

        m_model = HostModel.Load(Path.Combine(AppContext.BaseDirectory, "model.json"));
        m_selection = new List<string>(m_model.Selection);
    }

    public event EventHandler<EventArgs>? ViewActivated;

    /// <summary>
    /// Raised when something the host window shows has changed.
    /// </summary>
    public event EventHandler? Changed;

    public Language Language { get; }

    public string AppPath { get; }

    public string Source => "Revit";

    public HostModel Model => m_model;

    public IReadOnlyList<string> Selection => m_selection;

    public IReadOnlyList<string> Highlighted => m_highlighted;

    public IReadOnlyList<string> ImportedFiles => m_importedFiles;

    public ViewpointBasis ViewpointBasis { get; private set; }

    public ViewpointVisualMode ViewpointVisualMode { get; private set; }

    public string ShownViewpoint => m_shownViewpoint;

    /// <summary>
    /// The user's selection in the host window.
    /// </summary>
    public void Select(IEnumerable<string> componentIds)
    {
        m_selection = componentIds.ToList();
    }

    public HostComponent? FindComponent(string id)
    {
        return m_model.Components.FirstOrDefault(c => string.Equals(c.IfcGuid, id, StringComparison.OrdinalIgnoreCase));
    }

    #region Components

    /// <summary>
    /// The selected components, named.
    /// </summary>
    public IReadOnlyList<Component> GetComponents()
    {
        return m_selection.Select(FindComponent)
                          .Where(c => c is not null)
                          .Select(c => new Component { IfcGuid = c!.IfcGuid, Name = c.Name })
                          .ToList();
    }

    public List<string> GetSelectedComponentIds()
    {
        return new List<string>(m_selection);
    }

    public void SetComponentNames(HashSet<Component> components)
    {
        foreach (var component in components)
        {
            var found = FindComponent(component.IfcGuid);
            if (found is not null)
            {
                component.Name = found.Name;
            }
        }
    }

    public void HighlightComponents(IList<string> componentIds)
    {
        m_highlighted = componentIds.ToList();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Viewpoints

    /// <summary>
    /// The current camera with a blank snapshot; in PositionAndState mode it also carries the
    /// visible and highlighted components.
    /// </summary>
    public Viewpoint? GetViewpoint()
    {
        var camera = m_model.Camera;
        var snapshot = Path.Combine(Path.GetTempPath(), $"cyritor_snapshot_{Guid.NewGuid():N}.png");
        HostFiles.WritePng(snapshot, 640, 480);
        var withState = ViewpointVisualMode == ViewpointVisualMode.PositionAndState;
        return new Viewpoint
        {
            CreatingTool = Source,
            CameraViewpoint = new VectorD3 { X = camera.Position[0], Y = camera.Position[1], Z = camera.Position[2] },
            CameraDirection = new Vector3(camera.Direction[0], camera.Direction[1], camera.Direction[2]),
            CameraUpVector = new Vector3(camera.Up[0], camera.Up[1], camera.Up[2]),
            CameraFactor = camera.Factor,
            CameraType = camera.Type,
            SnapShot = snapshot,
            Visibility = withState,
            VisualStates = withState
                ? new VisualStatesContainer
                  {
                      Visible = m_model.Components.Select(c => c.IfcGuid).ToList(),
                      Selected = m_highlighted.ToList()
                  }
                : new VisualStatesContainer()
        };
    }

    public void ShowViewpoint(Viewpoint viewpoint, string title)
    {
        m_model.Camera = new HostCamera
        {
            Position = new[] { viewpoint.CameraViewpoint.X, viewpoint.CameraViewpoint.Y, viewpoint.CameraViewpoint.Z },
            Direction = new[] { viewpoint.CameraDirection.X, viewpoint.CameraDirection.Y, viewpoint.CameraDirection.Z },
            Up = new[] { viewpoint.CameraUpVector.X, viewpoint.CameraUpVector.Y, viewpoint.CameraUpVector.Z },
            Factor = viewpoint.CameraFactor,
            Type = viewpoint.CameraType
        };
        if (viewpoint.Visibility && viewpoint.VisualStates is not null)
        {
            m_highlighted = viewpoint.VisualStates.Selected.ToList();
        }
        m_shownViewpoint = title;
        ViewActivated?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetViewpointBasisOption(ViewpointBasis viewpointBasisOption)
    {
        ViewpointBasis = viewpointBasisOption;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetViewpointVisualMode(ViewpointVisualMode viewpointVisualMode)
    {
        ViewpointVisualMode = viewpointVisualMode;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Windows

    public void OpenIssueWindow(Issue? issue, IssuePageViewModel parent)
    {
        OnUi(() =>
        {
            m_issueWindow?.Close();
            var window = new Window
            {
                Title = issue is null ? "New issue" : $"Issue {issue.IssueNumber}: {issue.Title}",
                Content = new IssueEditControl(issue, parent),
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 520,
                Height = 780
            };
            window.Closed += (s, e) =>
            {
                if (m_issueWindow == window)
                {
                    m_issueWindow = null;
                }
            };
            m_issueWindow = window;
            window.Show();
        });
    }

    /// <summary>
    /// Brings back the open issue window as it is, or opens one for the issue.
    /// </summary>
    public void ReOpenIssueWindow(Issue? issue, IssuePageViewModel parent)
    {
        OnUi(() =>
        {
            if (m_issueWindow is null)
            {
                OpenIssueWindow(issue, parent);
                return;
            }
            m_issueWindow.Show();
            m_issueWindow.Activate();
        });
    }

    public void CloseIssueWindow()
    {
        OnUi(() => m_issueWindow?.Close());
    }

    public void VisoMessage(string title, string description)
    {
        OnUi(() => MessageBox.Show(Application.Current.MainWindow, description, title));
    }

    #endregion

    #region Documents and export

    public void ImportModels(List<string> filePaths, ISyncService syncService)
    {
        m_importedFiles = new List<string>(filePaths);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public string GetProjectName()
    {
        return m_model.ProjectName;
    }

    public IReadOnlyList<IfcConfigInfo> GetIFCExportConfigurationInfos()
    {
        return m_model.IfcSetups;
    }

    public IReadOnlyList<RevitDocInfo> GetRevitFileInfosInProject(bool containLinkFiles)
    {
        return m_model.Documents.Where(d => d.IsProject || containLinkFiles).ToList();
    }

    /// <summary>
    /// Writes "&lt;FileName&gt;.ifc" with the project documents' components for each chosen project
    /// document and, when the setup exports linked files, "&lt;Name&gt;.ifc" for each linked document.
    /// </summary>
    public void SaveIfcFile(ExportModelViewModel exportModel)
    {
        var setup = exportModel.SelectedIfcConfig;
        var folder = exportModel.ExportFolder;
        Directory.CreateDirectory(folder);

        foreach (var doc in exportModel.ExportDocDatas.Where(d => d.IsProject))
        {
            HostFiles.WriteFile(Path.Combine(folder, doc.FileName + ".ifc"));
        }
        if (setup.ExportLinkedFiles)
        {
            foreach (var linked in m_model.Documents.Where(d => !d.IsProject))
            {
                HostFiles.WriteFile(Path.Combine(folder, linked.Name + ".ifc"));
            }
        }
    }

    public string CreatePlan(ExportFormat format)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Cyritor.Host", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{m_model.ProjectName}_Plan.{format.ToString().ToLowerInvariant()}");
        switch (format)
        {
            case ExportFormat.PNG:
                HostFiles.WritePng(path, 400, 300);
                break;
            default:
                HostFiles.WriteFile(path);
                break;
        }
        return path;
    }

    #endregion

    /// <summary>
    /// The panel calls some members after awaits off the UI thread.
    /// </summary>
    private static void OnUi(Action action)
    {
        Application.Current.Dispatcher.Invoke(action);
    }
}
