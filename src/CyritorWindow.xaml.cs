/*
 * Hosts the application's root control and binds it to the CyritorViewModel passed in, which every
 * binding in its XAML then reads.
 */
using System.Windows.Controls;
using Cyritor.ViewModels;

namespace Cyritor
{
    /// <summary>
    /// Interaction logic for CyritorWindow.xaml
    /// </summary>
    public partial class CyritorWindow : UserControl
    {
        public CyritorWindow(CyritorViewModel cyritor)
        {
            InitializeComponent();

            this.DataContext = cyritor;
        }
    }
}
