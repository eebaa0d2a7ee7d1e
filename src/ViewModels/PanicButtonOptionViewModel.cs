/*
 * Wraps one panic button as a selectable option for a view to bind, pairing it with a display
 * title, a selection flag and a command.
 */
using System.Windows.Input;
using Bradenix.Models;

namespace Bradenix.ViewModels
{
    public class PanicButtonOptionViewModel: ViewModelBase
    {
        private string _title;
        private bool _isSelected;

        public string Title
        {
            get { return _title; }
            set { SetValue(ref _title, value); }
        }

        /// <summary>
        /// Reads the id from the wrapped PanicButton on each access, and gives 0 while none is
        /// assigned.
        /// </summary>
        public long Id => PanicButton?.id ?? 0;

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetValue(ref _isSelected, value); }
        }

        public PanicButton PanicButton { get; set; }
        public ICommand PanicButtonOptionSelected { get; set; }

        public PanicButtonOptionViewModel(string title)
        {
            Title = title;
        }
    }
}
