/*
 * Holds a user's panic buttons in two lists: every available button sorted by name, each able to
 * add itself to the row, and the ordered row of visible buttons. The row is built from the
 * selections stored for the user, or from the first three buttons when none are stored. Every add,
 * replace or remove raises PanicButtonSelectionsChanged with the row's ids, so the owner can store
 * them. Visible button view models receive the replace and remove methods together with a slot
 * index, and this class keeps those indexes in step with positions.
 */
using NLog;
using Bradenix.DataTypes;
using Bradenix.Models;
using Bradenix.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Bradenix.ViewModels
{
    public class PanicButtonsViewModel : ViewModelBase
    {
        /// <summary>
        /// How many buttons the row gets when a user has no stored selection; fewer if the user has
        /// fewer buttons.
        /// </summary>
        private const int DEFAULT_NUMBER_OF_BUTTONS = 3; 
        private bool isPanicButtonsEnabled;
        private ICommand sendTemplateCommand;
        public ObservableCollection<PanicButtonMenuItemViewModel> AvailableButtons { get; private set; } = new ObservableCollection<PanicButtonMenuItemViewModel>();
        public ObservableCollection<PanicButtonViewModel> VisibleButtons { get; private set; } = new ObservableCollection<PanicButtonViewModel>();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<long[]> PanicButtonSelectionsChanged;
        public int PanicButtonUserId { get; private set; }

        /// <summary>
        /// Stored selections are read before Refresh. A missing entry gives null, which makes
        /// Refresh use the defaults. No handler can be attached yet, so the change events raised
        /// while the row is built here reach no one.
        /// </summary>
        public PanicButtonsViewModel(UserModel userModel, ICommand sendTemplateCommand)
        {
            this.sendTemplateCommand = sendTemplateCommand;
            PanicButtonUserId = userModel.id;

            var selectedPanicButtonIds = LoadSelectedPanicButtonIdsForCurrentUser();

            Refresh(userModel, true, selectedPanicButtonIds);
        }

        /// <summary>
        /// Wraps an existing row without loading a user; AvailableButtons stays empty.
        /// </summary>
        public PanicButtonsViewModel(ObservableCollection<PanicButtonViewModel> visibleButtons)
        {
            VisibleButtons = visibleButtons; 
            IsPanicButtonsEnabled = true;
        }

        public bool IsPanicButtonsEnabled
        {
            get { return isPanicButtonsEnabled; }
            set { SetValue(ref isPanicButtonsEnabled, value, nameof(IsPanicButtonsEnabled)); }
        }

        /// <summary>
        /// With useExistingIds the given ids decide the row. Otherwise the ids shown now are kept
        /// and rebuilt against the new user model, so buttons the user no longer has drop out.
        /// AvailableButtons is refreshed first because each new visible button copies it into its
        /// context menu.
        /// </summary>
        public void Refresh(UserModel userModel, bool useExistingIds = false, long[] existingPanicButtonIds = null)
        {
            PanicButtonUserId = userModel.id;

            IsPanicButtonsEnabled = userModel.profile.company.panic_buttons;

            var sortedButtons = SortButtonsByName(userModel.panic_buttons);
            var currentButtonIds = useExistingIds ? existingPanicButtonIds : GetVisiblePanicButtonIds();

            UpdateAvailableButtons(sortedButtons);

            if (useExistingIds && currentButtonIds == null)
            {
                // we had no existing selections, so we go to the default
                Logger.Info($"User with id {PanicButtonUserId} doesn't have existing panic button selections. Selections reset to default.");
                SetDefaultVisibleButtons(userModel);
            }
            else
            {
                // An empty id array leaves the row as it is. Otherwise the row is rebuilt one
                // button at a time, and the change event fires once for each button added.
                SetVisibleButtons(userModel, currentButtonIds);
            }
        }

        /// <summary>
        /// Ids in slot order; an empty row gives an empty array, not null.
        /// </summary>
        public long[] GetVisiblePanicButtonIds()
        {
            var panicButtonIds = new long[VisibleButtons.Count];
            for (var i = 0; i < VisibleButtons.Count; i++)
            {
                panicButtonIds[i] = VisibleButtons[i].Id;
            }
            return panicButtonIds;
        }

        public void AddToVisibleButtons(PanicButton panicButton)
        {
            var newButton = CreateViewModelFor(panicButton);
            VisibleButtons.Add(newButton);
            newButton.ButtonIndex = VisibleButtons.Count - 1; // need to set this (again) because the context menu may not have been applied to this button during CreateViewModelFor

            PanicButtonSelectionsChanged?.Invoke(this, GetVisiblePanicButtonIds());
        }
        
        public void ReplaceVisibleButtonAt(int index, PanicButton newButton)
        {
            if (index >= VisibleButtons.Count || index < 0)
            {
                Logger.Warn("Index out of bounds when trying to replace a button!");
                return;
            }
            var newButtonViewModel = CreateViewModelFor(newButton);
            VisibleButtons[index] = newButtonViewModel;
            newButtonViewModel.ButtonIndex = index;   // need to set this (again) because the context menu may not have been applied to this button during CreateViewModelFor

            PanicButtonSelectionsChanged?.Invoke(this, GetVisiblePanicButtonIds());
        }

        /// <summary>
        /// Later buttons move down one place, so their indexes are lowered to match: removing slot
        /// 1 from A, B, C changes C's index from 2 to 1. The decrement goes through the setter, so
        /// their menu entries are updated too.
        /// </summary>
        public void RemoveVisibleButtonAt(int index)
        {
            if (index >= VisibleButtons.Count || index < 0)
            {
                Logger.Warn("Index out of bounds when trying to remove a button!");
                return;
            }
            VisibleButtons.RemoveAt(index);
            for (int i = index; i < VisibleButtons.Count; i++)
            {
                VisibleButtons[i].ButtonIndex--;
            }
            PanicButtonSelectionsChanged?.Invoke(this, GetVisiblePanicButtonIds());
        }

        private PanicButtonViewModel CreateViewModelFor(PanicButton button)
        {
            var newButtonViewModel = new PanicButtonViewModel(button);
            // The index is not set here; callers set it once the slot is known.
            newButtonViewModel.SetContextMenu(AvailableButtons, ReplaceVisibleButtonAt, RemoveVisibleButtonAt);
            newButtonViewModel.SendTemplateCommand = sendTemplateCommand;
            return newButtonViewModel;
        }

        private long[] LoadSelectedPanicButtonIdsForCurrentUser()
        {
            try
            {
                var allSelectionsForAllUsers = MainViewModel.GetPanicButtonSelectionsSettings();

                return allSelectionsForAllUsers.ContainsKey(PanicButtonUserId) ? allSelectionsForAllUsers[PanicButtonUserId] : null;
            }
            catch (Exception e)
            {
                Logger.Warn("Could not load selected panic button ids. Reason: " + e.Message);
                Logger.Debug(e, "Selected panic button ids load exception.");
            }

            return null;
        }

        /// <summary>
        /// Each entry's click adds its button to the end of the row. Visible buttons already built
        /// keep the menu copies they were given earlier.
        /// </summary>
        private void UpdateAvailableButtons(PanicButton[] availableButtons)
        {
            AvailableButtons.Clear();
            
            foreach (var button in availableButtons)
            {
                AvailableButtons.Add(new PanicButtonMenuItemViewModel()
                {
                    Title = button.name,
                    PanicButton = button,
                    MenuItemClickedCommand = new RelayCommand<PanicButton>(AddToVisibleButtons)
                });
            }
        }
            
        /// <summary>
        /// Takes buttons in the user model's order, not the sorted order: five buttons give the
        /// first three, and two give both.
        /// </summary>
        private void SetDefaultVisibleButtons(UserModel userModel)
        {
            VisibleButtons.Clear();
            var buttons = userModel.panic_buttons;
            
            var buttonsToAdd = Math.Min(buttons.Length, DEFAULT_NUMBER_OF_BUTTONS);

            for (var i = 0; i < buttonsToAdd; i++)
            {
                AddToVisibleButtons(buttons[i]);
            }
        }

        /// <summary>
        /// The row follows the order of the stored ids. Ids with no matching button are skipped,
        /// and a repeated id adds the button twice.
        /// </summary>
        private void SetVisibleButtons(UserModel userModel, long[] visibleButtonIds)
        {
            if (visibleButtonIds == null || visibleButtonIds.Length == 0)
            {
                return;
            }

            VisibleButtons.Clear();

            var buttons = userModel.panic_buttons;

            foreach (var id in visibleButtonIds)
            {
                foreach (var button in buttons)
                {
                    if (id == button.id)
                    {
                        AddToVisibleButtons(button);
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Sorts a copy, so the user model's array keeps its order; names are compared with
        /// string.CompareTo, which is culture-sensitive.
        /// </summary>
        private PanicButton[] SortButtonsByName(PanicButton[] buttons)
        {
            var sortedButtons = new List<PanicButton>(buttons);
            sortedButtons.Sort((a, b) => a.name.CompareTo(b.name));
            return sortedButtons.ToArray();
        }
    }
}
