/*
 * Coordinate basis for viewpoints, passed to IAppMain.SetViewpointBasisOption.
 */
namespace Cyritor.ViewModels;

public enum ViewpointBasis
{
    SharedCoordinates,
    ProjectBasePoint
}
