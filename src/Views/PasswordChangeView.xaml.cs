/*
 * Copies each password box's contents onto the data context on every change, the first box into
 * NewPassword and the second into NewPasswordAgain.
 */
using System.Windows.Controls;
using Bradenix.Util;

namespace Bradenix.Views
{
    public partial class PasswordChangeView : UserControl
    {
        public PasswordChangeView()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // The dynamic cast binds at runtime, so any data context with a settable NewPassword
            // property works; without a data context the change is dropped.
            if (DataContext != null)
                ((dynamic)DataContext).NewPassword = (sender as PasswordBox)?.SecurePassword.ToInsecureString();
        }

        private void RepeatPasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same as the first box, but sets NewPasswordAgain.
            if (DataContext != null)
                ((dynamic)DataContext).NewPasswordAgain = (sender as PasswordBox)?.SecurePassword.ToInsecureString();
        }
    }
}
