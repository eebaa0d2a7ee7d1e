/*
 * Code-behind for the connection status control; it only loads the XAML content.
 */
using System.Windows.Controls;

namespace Bradenix.Views
{
    public partial class ConnectionServiceStatusView : UserControl
    {
        public ConnectionServiceStatusView()
        {
            InitializeComponent();
        }
    }
}
