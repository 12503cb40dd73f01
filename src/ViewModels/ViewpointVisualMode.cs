/*
 * Whether a viewpoint keeps position only or position and state; set through
 * IAppMain.SetViewpointVisualMode.
 */
namespace Cyritor.ViewModels;

public enum ViewpointVisualMode
{
    Position,
    PositionAndState
}
