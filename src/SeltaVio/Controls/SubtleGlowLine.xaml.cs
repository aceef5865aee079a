/*
 * Code-behind for a user control whose appearance comes entirely from its XAML; the constructor
 * only loads that markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace SeltaVio.Controls
{
    public partial class SubtleGlowLine : UserControl
    {
        public SubtleGlowLine()
        {
            InitializeComponent();
        }
    }
}
