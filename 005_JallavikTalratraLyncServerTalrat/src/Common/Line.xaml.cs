/*
 * Draws a thin horizontal separator as two stacked rectangles, with an optional caption label
 * taken from Description. The constructor lays out the bare two-pixel line, because a Description
 * set in the parent's markup is applied only after the constructor returns. Line_Loaded runs
 * later, and if Description is set by then it shows the caption, moves both lines lower and
 * recolours them to suit the Windows theme.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Windows.Threading;
using System.ComponentModel;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Interaction logic for Line.xaml
    /// </summary>

    public partial class Line : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The registered name "Description" must match the CLR property so that XAML and bindings
        /// find it.
        /// </summary>
        public static readonly DependencyProperty m_Content = DependencyProperty.Register("Description", typeof(string), typeof(Line));

        public String Description
        {
            get
            {
                return (String)GetValue(m_Content);
            }

            set
            {
                SetValue(m_Content, value);
                // XAML and bindings call SetValue directly and skip this setter, so Line_Loaded
                // copies Description into LineText itself.
                LineText.Content = value;
            }
        }

        public Line()
        {
            this.Loaded += new RoutedEventHandler(Line_Loaded);    // lade Line_Loaded während OnLoad Phase
            InitializeComponent();

            string _osStyle = VisualStyleInformation.DisplayName; // Aero Style

            // A bare line always uses the black and white pair, whatever the theme.
            if (Description == "" || Description == null)
            {
                LineText.Visibility = Visibility.Hidden;
                rectangle_MS_Overview.Margin = new System.Windows.Thickness(0, 0, 0, 0);
                // The second stroke sits one unit under the first, so Height 2 holds both.
                rectangle_MS_Overview2.Margin = new System.Windows.Thickness(0, 1, 0, 0);
                Height = 2;
                Make2ColorLines();
            }
            else
            {
                ColorLines();
            }
        }

        private void ColorLines()
        {
            // Any theme other than Aero gets the black-over-white pair; Aero gets one light blue
            // line.
            if (VisualStyleInformation.DisplayName.ToLower() != "aero style")
            {
                Make2ColorLines();
            }
            else
            {
                MakeBlueLines();
            }
        }

        #region Line private helpers functions
        private void Make2ColorLines()
        {
            // 'change Style Left Black and Right White
            System.Windows.Media.SolidColorBrush brushleft = new System.Windows.Media.SolidColorBrush();
            brushleft.Color = System.Windows.Media.Colors.Black;

            System.Windows.Media.SolidColorBrush brushright = new System.Windows.Media.SolidColorBrush();
            brushright.Color = System.Windows.Media.Colors.White;

            rectangle_MS_Overview.Stroke = brushleft;
            rectangle_MS_Overview2.Stroke = brushright;
        }

        private void MakeBlueLines()
        {
            System.Windows.Media.SolidColorBrush brushleft = new System.Windows.Media.SolidColorBrush();
            brushleft.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFD5DFE5");
            rectangle_MS_Overview.Stroke = brushleft;
            // Aero shows a single line, so the lower stroke is hidden rather than recoloured.
            rectangle_MS_Overview2.Visibility = Visibility.Hidden;
        }
        #endregion

        private void Line_Loaded(object sender, RoutedEventArgs e)
        {
            if (Description != "" && Description != null)
            {
                LineText.Content = Description;
                System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush();
                // The menu-bar colour behind the label masks the line where the caption covers it.
                brush.Color = System.Windows.SystemColors.MenuBarColor;
                LineText.Background = brush;

                LineText.Visibility = Visibility.Visible;
                // The lines move 13 units down, which leaves room for the caption above them
                // inside the 23-unit height.
                rectangle_MS_Overview.Margin = new System.Windows.Thickness(0, 13, 0, 0);
                rectangle_MS_Overview2.Margin = new System.Windows.Thickness(0, 14, 0, 0);
                Height = 23;

                ColorLines();
            }
        }
    }
}
