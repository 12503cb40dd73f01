/*
 * Extends the WPF Expander with one Description string, stored as a dependency property so XAML
 * can set, bind or style it; it defaults to an empty string.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyritor.Resources
{
    public class DetailExpander : Expander
    {
        public static readonly DependencyProperty DescriptionProperty
            = DependencyProperty.Register(
                nameof(Description),
                typeof(string),
                typeof(DetailExpander),
                new PropertyMetadata(string.Empty));

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { this.SetValue(DescriptionProperty, value); }
        }
    }
}
