/*
 * Declares what the view models need from the host application. That covers its language, app path
 * and source, opening and closing the issue window, model components and the current selection,
 * and capturing and showing viewpoints. It also covers importing models through a sync service,
 * saving IFC files, creating plans in an ExportFormat, and listing IFC export configurations and
 * the Revit documents in a project. ViewActivated lets listeners react when the host view becomes
 * active.
 */
using System;
using System.Collections.Generic;
using Cyritor.Models;
using Cyritor.ViewModels;

namespace Cyritor.Interface;

public interface IAppMain
{
    Language Language
    {
        get;
    }

    string AppPath
    {
        get;
    }

    event EventHandler<EventArgs>? ViewActivated;

    void ReOpenIssueWindow(Issue issue, IssuePageViewModel parent);

    void OpenIssueWindow(Issue issue, IssuePageViewModel parent);

    void CloseIssueWindow();

    IReadOnlyList<Component> GetComponents();

    Viewpoint? GetViewpoint();

    void SetComponentNames(HashSet<Component> components);

    string Source
    {
        get;
    }

    void VisoMessage(string title, string description);

    void HighlightComponents(IList<string> componentIds);

    void ShowViewpoint(Viewpoint viewpoint, string title);

    List<string> GetSelectedComponentIds();

    void ImportModels(List<string> filePaths, ISyncService syncService);

    string GetProjectName();

    void SaveIfcFile(ExportModelViewModel exportModel);

    void SetViewpointBasisOption(ViewpointBasis viewpointBasisOption);

    void SetViewpointVisualMode(ViewpointVisualMode viewpointVisualMode);

    string CreatePlan(Class.ExportFormat format);

    IReadOnlyList<IfcConfigInfo> GetIFCExportConfigurationInfos();

    IReadOnlyList<RevitDocInfo> GetRevitFileInfosInProject(bool containLinkFiles);
}
