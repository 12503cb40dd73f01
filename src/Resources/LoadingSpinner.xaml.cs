using System.Windows.Controls;

namespace  Cyritor.Resources
{
    /// <summary>
    /// Interaction logic for LoadingSpinner.xaml
    /// </summary>
    public partial class LoadingSpinner : UserControl
    {
        /// <summary>
        /// The rotation starts when the control is loaded and repeats forever.
        /// </summary>
        public LoadingSpinner()
        {
            InitializeComponent();
        }
    }
}
