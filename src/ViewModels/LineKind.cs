/*
 * Start, Content or End position of a line, visible only inside this assembly.
 */
namespace Cyritor.ViewModels;

internal enum LineKind
{
    Start,
    Content,
    End
}
