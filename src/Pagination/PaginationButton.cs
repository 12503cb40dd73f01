using System.Windows;
using System.Windows.Controls;

namespace Cyritor.Pagination;

/// <summary>
/// Ein Pagination-Button, kann die gleichen Interaktionen umfassen wie ein normaler Standard-Button.
/// </summary>
public class PaginationButton : Button
{
    /// <summary>
    ///  Property, welche abbildet, ob der Button der Button für die momentane Seite ist.
    /// </summary>
    public static readonly DependencyProperty IsCurrentPageProperty =
        DependencyProperty.Register(nameof(IsCurrentPage), typeof(bool), typeof(PaginationButton), new PropertyMetadata(false));

    /// <summary>
    /// Gibt an, ob der Button der Button für die momentane Seite ist.
    /// </summary>
    public bool IsCurrentPage
    {
        // The wrapper only forwards to GetValue and SetValue; WPF bindings and styles bypass it,
        // so logic added here would not run for them.
        get => (bool)GetValue(IsCurrentPageProperty);
        set => SetValue(IsCurrentPageProperty, value);
    }

    /// <summary>
    /// The registered name comes from nameof(PaginationButtonType), so styles and bindings refer to
    /// PaginationButtonType, not to this field's name. The default is Normal.
    /// </summary>
    public static readonly DependencyProperty PaginationButtonTypeProperty =
        DependencyProperty.Register(nameof(PaginationButtonType), typeof(PaginationButtonType), typeof(PaginationButton), new PropertyMetadata(PaginationButtonType.Normal));

    /// <summary>
    /// Identifiziert, welchem Typ der Button angehört und wo er angezeigt wird (interne Informationen für den<see cref="PaginationView"/>, nicht wählbar von aussen).
    /// </summary>
    public PaginationButtonType PaginationButtonType
    {
        get => (PaginationButtonType)GetValue(PaginationButtonTypeProperty);
        set => SetValue(PaginationButtonTypeProperty, value);
    }

}
