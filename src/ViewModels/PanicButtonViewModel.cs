/*
 * Wraps one panic button model for display in one slot of the visible button row and builds that
 * slot's context menu. The menu is a per-slot copy of the available buttons with the current
 * button checked and each checkable entry wired to replace this slot, followed by a Remove entry.
 * The owner supplies the replace and remove actions, which are called with ButtonIndex, so the
 * owner must keep that index equal to the slot's position. PanicButtonMenuItemViewModel holds one
 * menu entry.
 */
using NLog;
using Bradenix.Models;
using Bradenix.Properties;
using Bradenix.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Bradenix.ViewModels
{
    public class PanicButtonViewModel
    {
        private readonly PanicButton button;
        private System.Action<int, PanicButton> replaceButtonAction;
        private System.Action<int> removeButtonAction;
        /// <summary>
        /// -1 until the owner assigns the slot position; the replace and remove actions receive
        /// this value.
        /// </summary>
        private int buttonIndex = -1;

        public PanicButtonViewModel(PanicButton button)
        {
            this.button = button;
        }

        public PanicButtonViewModel()
        {
            this.button = new PanicButton();
        }

        public ICommand SendTemplateCommand { get; set; }

        public PanicButton Button
        {
            get
            {
                return button;
            }
        }

        public String Name
        {
            get
            {
                return button.name;
            }
            set
            {
                button.name = value;
            }
        }

        public long Id
        {
            get
            {
                return button.id;
            }
        }

        /// <summary>
        /// The model keeps colors with a 0x prefix while the view uses #. The getter drops the
        /// first two characters, so "0xFF0000" reads as "#FF0000". The setter turns "#00FF00" into
        /// "0x00FF00" and keeps a 0x value as given; for any other value it only logs a warning and
        /// leaves the color unchanged.
        /// </summary>
        public string BackgroundColor
        {
            get
            {
                return "#" + button.color.Substring(2);
            }
            set
            {
                if (value.StartsWith("#"))
                {
                    button.color = "0x" + value.TrimStart('#');
                }
                else if (value.StartsWith("0x"))
                {
                    button.color = value;
                }
                else
                {
                    LogManager.GetCurrentClassLogger().Warn("Bad color value!");
                }
            }
        }

        /// <summary>
        /// Recomputed from BackgroundColor on every read, with ColorUtil choosing a contrasting
        /// color.
        /// </summary>
        public string TextColor
        {
            get
            {
                return ColorUtil.GetContrastingColorFor(BackgroundColor);
            }
        }

        public int ButtonIndex
        {
            get
            {
                return buttonIndex;
            }
            // Setting the index also copies it into every context menu entry. Before
            // SetContextMenu runs there are no entries, and only the field changes.
            set
            {
                buttonIndex = value;
                UpdateButtonIndex(ContextMenuItems);
            }
        }

        public Collection<PanicButtonMenuItemViewModel> ContextMenuItems { get; private set; }

        /// <summary>
        /// Order matters: the entries are copied first, then checkable entries get the replace
        /// command, then the Remove entry is added last. Because Remove is not checkable, the
        /// replace step would skip it in any case.
        /// </summary>
        public void SetContextMenu(Collection<PanicButtonMenuItemViewModel> availableButtons, System.Action<int, PanicButton> replaceButtonAction, Action<int> removeButtonAction)
        {
            ContextMenuItems = CreateContextMenuItems(availableButtons);
            this.replaceButtonAction = replaceButtonAction;
            this.removeButtonAction = removeButtonAction;
            SetReplaceButtonCommands();
            AddDeleteOptionToContextMenu();
        }

        private void AddDeleteOptionToContextMenu()
        {
            if (ContextMenuItems == null)
            {
                LogManager.GetCurrentClassLogger().Warn("ContextMenuItems is null!");
                return;
            }
            var remove = new PanicButtonMenuItemViewModel()
            {
                Title = Resources.Remove,
                MenuItemClickedCommand = new RelayCommand<PanicButton>(RemoveButton),
                IsCheckable = false,
                PanicButton = null,
                Icon = "❌"
            };
            ContextMenuItems.Add(remove);
        }

        private void SetReplaceButtonCommands()
        {
            if (ContextMenuItems == null)
            {
                LogManager.GetCurrentClassLogger().Warn("ContextMenuItems is null!");
                return;
            }

            foreach (var menuItem in ContextMenuItems)
            {
                if (menuItem.IsCheckable)
                {
                    menuItem.MenuItemClickedCommand = new RelayCommand<PanicButton>(ReplaceButton);
                }
            }
        }

        /// <summary>
        /// Builds new entries instead of reusing the shared ones, so each slot keeps its own
        /// checked state and index. Click commands are not copied; they are set afterwards. An
        /// entry is checked when its id equals this button's id; for example, with available ids 4
        /// and 7, a slot holding button 7 checks only the second entry.
        /// </summary>
        private Collection<PanicButtonMenuItemViewModel> CreateContextMenuItems(Collection<PanicButtonMenuItemViewModel> availableButtons)
        {
            var items = new Collection<PanicButtonMenuItemViewModel>();
            foreach (var button in availableButtons)
            {
                items.Add(new PanicButtonMenuItemViewModel()
                {
                    IsCheckable = button.IsCheckable,
                    PanicButton = button.PanicButton,
                    Title = button.Title,
                    IsChecked = button.Id == Button.id
                });
            }
            return items;
        }

        /// <summary>
        /// Uses this slot's ButtonIndex, not the clicked entry's, and passes the chosen button to
        /// the owner's replace action.
        /// </summary>
        private void ReplaceButton(PanicButton newButton)
        {
            replaceButtonAction.Invoke(ButtonIndex, newButton);
        }

        private void RemoveButton(PanicButton button)
        {
            // Removes the slot at ButtonIndex through the owner's action.
            removeButtonAction.Invoke(ButtonIndex);
        }

        private void UpdateButtonIndex(Collection<PanicButtonMenuItemViewModel> items)
        {
            if (items == null)
            {
                return;
            }
            foreach (var menuItem in items)
            {
                menuItem.ButtonIndex = ButtonIndex;
            }
        }
    }

    public class PanicButtonMenuItemViewModel : ViewModelBase
    {
        private string _title;

        public string Title
        {
            get { return _title; }
            set { SetValue(ref _title, value, nameof(Title)); }
        }

        public long Id
        {
            get
            {
                // 0 for the Remove entry, which carries no button.
                return PanicButton == null ? 0 : PanicButton.id;
            }
        }

        public bool IsChecked { get; set; }

        public PanicButton PanicButton { get; set; }
        
        public ICommand MenuItemClickedCommand { get; set; }

        public bool IsCheckable { get; set; } = true;

        public int ButtonIndex { get; set; } = -1;

        public string Icon { get; set; } = "";
    }
}
