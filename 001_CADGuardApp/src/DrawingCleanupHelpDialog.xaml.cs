/*
 * A plain window whose content comes entirely from its XAML.
 */
using System.Windows;

namespace CADGuard.App
{
    public partial class DrawingCleanupHelpDialog : Window
    {
        public DrawingCleanupHelpDialog()
        {
            InitializeComponent();
        }
    }
}
