/*
 * Keeps a PasswordBox in step with the DataContext's Password through dynamic calls instead of
 * binding. Typing pushes the box's SecurePassword to the view model, and a null or empty Password
 * reported by the view model clears the box. A filler element shows while the box is empty but the
 * view model holds a password, and it hides on focus.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace Bradenix.Views
{
    /// <summary>
    /// LoginView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();

            // Subscribing here lets the view react when the view model changes its Password
            // property.
            DataContextChanged += LoginView_DataContextChanged;
        }

        private void LoginView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model stops a replaced one from still clearing this box.
            if (e.OldValue is INotifyPropertyChanged oldInpc)
            {
                oldInpc.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newInpc)
            {
                newInpc.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Password"))
            {
                PasswordChanged();
            }
        }

        /// <summary>
        /// PasswordBox에 바인딩 하기 위해.. 코드 비하인드로 처리
        /// 매번 바인딩 끄고 켜고 하기 귀찮.(View단이라 개인적으로 코드비하인드로 처리)
        /// </summary>
        private void PasswordChanged()
        {
            dynamic vm = DataContext;
            dynamic password = vm?.Password;
            // Only a null or zero-length value clears the box; a non-empty value is never copied
            // into it.
            if (password == null ||
                password.Length == 0)
            {
                PasswordBox.SecurePassword.Clear();
                PasswordBox.Password = string.Empty;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                dynamic vm = DataContext;
                // Because the call is dynamic, the view model's Password must accept a
                // SecureString, or the assignment fails at run time.
                vm.Password = (sender as PasswordBox)?.SecurePassword;
            }
        }

        private void PasswordBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            PasswordFiller.Visibility = Visibility.Collapsed;
        }

        private void PasswordBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box &&
                box.Password.Length == 0)
            {
                dynamic viewModel = this.DataContext;
                // The box is empty here, so the filler appears only if the view model still holds
                // a password, such as one of length 8 kept from before.
                if (((SecureString)viewModel.Password)?.Length > 0)
                {
                    PasswordFiller.Visibility = Visibility.Visible;
                }
            }
        }

        private void LoginView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext == null)
            {
                return;
            }

            dynamic viewModel = this.DataContext;
            var password = viewModel.Password;
            if (this.DataContext != null &&
                password != null)
            {
                // Applies the same filler rule as losing focus, here when a view model arrives.
                if (((SecureString)password).Length > 0)
                {
                    PasswordFiller.Visibility = Visibility.Visible;
                }
            }
        }
    }
}
