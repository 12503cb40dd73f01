/*
 * Choices for how often an export repeats, from every day up to every two weeks.
 */
namespace Cyritor.Class;

public enum ExportInterval
{
    Dayly,
    TwoDays,
    Weekly,
    TwoWeeks
}
