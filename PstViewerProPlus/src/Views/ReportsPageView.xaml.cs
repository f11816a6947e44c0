/*
 * Code-behind for a reports view whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace PstViewer.Views
{
    public partial class ReportsPageView : UserControl
    {
        public ReportsPageView()
        {
            InitializeComponent();
        }
    }
}
