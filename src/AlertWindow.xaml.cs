/*
 * Shows one alert by binding to itself. The constructor fixes the title prefix and makes the
 * window its own data context. The AlertViewModel property feeds the bindings and rebuilds the
 * title. A mouse press stops the alarm sound.
 */
using System.ComponentModel;
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Bradenix.ViewModels;

namespace Bradenix
{
    public partial class AlertWindow : INotifyPropertyChanged
    {
        private AlertViewModel _alertViewModel;
        private string _titlePrefix;

        public AlertViewModel AlertViewModel
        {
            get { return _alertViewModel; }
            set
            {
                _alertViewModel = value;
                // The title is rebuilt on every assignment. A null view model or message still
                // leaves the prefix, e.g. "Bradenix - ".
                Title = _titlePrefix + " - " + value?.Message?.Title;
                OnPropertyChanged("AlertViewModel");
            }
        }

        public AlertWindow(string titlePrefix = null)
        {
            _titlePrefix = string.IsNullOrEmpty(titlePrefix) ? "Bradenix" : titlePrefix;
            // DataContext is set before InitializeComponent so XAML bindings resolve against this
            // window's own properties, such as AlertViewModel.
            DataContext = this;
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // A mouse press that reaches the window silences the alarm; nothing happens while no
            // view model is assigned.
            _alertViewModel?.StopAlarmSound();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
