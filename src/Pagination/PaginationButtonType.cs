/*
 * Marks a pagination button as Prev, Normal or Next.
 */
namespace Cyritor.Pagination;

public enum PaginationButtonType
{
    Prev,
    Normal,
    Next
}
