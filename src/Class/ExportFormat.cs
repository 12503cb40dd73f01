/*
 * Lists the file formats a plan can be exported to; IAppMain.CreatePlan takes one of these values.
 */
namespace Cyritor.Class;

public enum ExportFormat
{
    DWG,
    PNG,
    DXF
}
