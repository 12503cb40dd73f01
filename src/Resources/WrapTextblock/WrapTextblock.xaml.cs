/*
 * Shows text capped at 80 units of height, with a clickable More/Less mark. Setting Text measures
 * the new text, and the mark is shown only when that text is at least 80 tall. Each click flips
 * m_isExpand, then reapplies the height cap and the localized mark label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyritor.ViewModels;

namespace Cyritor.Resources.WrapTextblock
{
    /// <summary>
    /// Interaction logic for WrapTextblock.xaml
    /// </summary>
    public partial class WrapTextblock : UserControl
    {
        private const double MAXHEIGHT = 80.0;

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(WrapTextblock), new PropertyMetadata(InitLayout));

        /// <summary>
        /// This is not reset when Text changes, so a new long text keeps the previous expanded or
        /// clipped state.
        /// </summary>
        private bool m_isExpand = false;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public WrapTextblock()
        {
            InitializeComponent();
        }

        private void OnClick(object sender, MouseButtonEventArgs e)
        {
            m_isExpand = !m_isExpand;

            RefreshLayout();
        }
        
        private void RefreshLayout()
        {
            m_tDesc.MaxHeight = m_isExpand ? double.PositiveInfinity : MAXHEIGHT;
            var markText = m_isExpand ? "Less" : "More";
            m_tMark.Text = CyritorViewModel.LanguageResource[markText] as string;
        }

        private static void InitLayout(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = d as WrapTextblock;
            if (obj != null && e.Property == TextProperty)
            {
                obj.Init(e.NewValue as string);
            }
        }

        private void Init(string? text)
        {
            this.m_tDesc.Text = text;
            // Forces a synchronous layout pass, so that DesiredSize reflects the new text rather
            // than the old one.
            m_tDesc.UpdateLayout();

            // Once RefreshLayout has set MaxHeight to 80, a long text measures exactly 80, and the
            // >= test still counts it as long. For example, text needing 120 shows the mark and,
            // while collapsed, is cut to 80 with "More".
            if (m_tDesc.DesiredSize.Height >= MAXHEIGHT)
            {
                m_tMark.Visibility = Visibility.Visible;

                RefreshLayout();
            }
            else
            {
                m_tMark.Visibility = Visibility.Collapsed;
            }
        }
    }
}
