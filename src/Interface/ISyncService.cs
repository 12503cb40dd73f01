/*
 * Exposes the signed-in user and the selected project, plus async calls that load the user and
 * switch the project, and a call that reconnects the hub tied to the project.
 */
using System.Threading.Tasks;
using Cyritor.Controller;
using Cyritor.Shared;

namespace Cyritor.Interface;

public interface ISyncService
{
    UserDto CurrentUser
    {
        get;
        set;
    }

    ProjectDto? CurrentProject
    {
        get;
        set;
    }

    IssueController? IssueController
    {
        get;
    }

    Task SetCurrentProjectAsync(ProjectDto project);

    Task InitUserAsync();

    void ReconnectProjectRelatedHub();
}
