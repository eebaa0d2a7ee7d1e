/*
 * Code-behind for the status control; it only loads the XAML content.
 */
using System.Windows.Controls;

namespace Bradenix.Views
{
    public partial class StatusView : UserControl
    {
        public StatusView()
        {
            InitializeComponent();
        }
    }
}
