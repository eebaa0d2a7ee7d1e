/*
 * Checks how panic buttons are chosen, edited, sent and detected. A user model loaded from the
 * backend feeds PanicButtonsViewModel, which takes the visible buttons from this user's saved
 * choice in Settings.Default or else from the defaults. After each edit it raises
 * PanicButtonSelectionsChanged with the new list of ids. One test starts the USB device service
 * with no device attached, and the last test sends an alert through StatusViewModel and reads it
 * back as a second account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using Bradenix.Models;
using Bradenix.Properties;
using Bradenix.Services;
using Bradenix.UsbDevice;
using Bradenix.Util;
using Bradenix.ViewModels;

namespace Bradenix.Tests
{
    [Collection("Backend")]
    public class PanicButtonTests
    {
        private readonly BackendFixture _backend;

        public PanicButtonTests(BackendFixture backend)
        {
            _backend = backend;
            // Settings.Default is shared by every test, so clearing the saved selections here
            // keeps one test's choice from changing the defaults another test expects.
            Settings.Default.PanicButtonSelections = null;
        }

        [Fact]
        public async Task ProfileGivesThePanicButtonsAndTheSavedChoiceOfThisUser()
        {
            var user = await new UserService(await _backend.SignIn("alice", "alice-pass")).GetUserModel();
            Assert.Equal("Bradenix Test Company", user.profile.company.name);

            // A null send command is enough because nothing is sent; with no saved choice the
            // visible ids are 1, 2 and 3.
            var defaults = new PanicButtonsViewModel(user, null);
            Assert.True(defaults.IsPanicButtonsEnabled);
            Assert.Equal(new long[] { 1, 2, 3 }, defaults.GetVisiblePanicButtonIds());
            Assert.Equal(new[] { "Evacuation", "Fire", "Medical", "Threat" }, defaults.AvailableButtons.Select(b => b.Title));
            Assert.Equal("#D32F2F", defaults.VisibleButtons[0].BackgroundColor);
            long[] changed = null;
            defaults.PanicButtonSelectionsChanged += (sender, ids) => changed = ids;
            var evacuation = defaults.AvailableButtons[0];
            // Picking a button from the add menu appends its id after the visible ones, so
            // Evacuation, id 4, ends the list as 1, 2, 3, 4.
            evacuation.MenuItemClickedCommand.Execute(evacuation.PanicButton);
            Assert.Equal(new long[] { 1, 2, 3, 4 }, changed);

            // Saved per user id as MainViewModel keeps them; another user's choice is not used.
            Settings.Default.PanicButtonSelections = JsonConvert.SerializeObject(new Dictionary<int, long[]>
            {
                { user.id, new long[] { 4, 1 } },
                { user.id + 1, new long[] { 2 } }
            });
            // The dictionary is keyed by user id: the saved order 4, 1 is kept, and the entry for
            // user.id + 1 is not used for this user.
            Assert.Equal(new long[] { 4, 1 }, MainViewModel.GetPanicButtonSelectionsSettings()[user.id]);
            // A new view model for the same user shows exactly the saved list instead of the
            // defaults.
            Assert.Equal(new long[] { 4, 1 }, new PanicButtonsViewModel(user, null).GetVisiblePanicButtonIds());
        }

        [Fact]
        public async Task ContextMenuReplacesAndRemovesTheRightButtonAndIgnoresBadIndexes()
        {
            var user = await new UserService(await _backend.SignIn("alice", "alice-pass")).GetUserModel();
            var buttons = new PanicButtonsViewModel(user, null);
            var changes = 0;
            buttons.PanicButtonSelectionsChanged += (sender, ids) => changes++;

            // The last context menu item of a visible button is its remove entry, so removing the
            // first button leaves ids 2 and 3.
            var remove = buttons.VisibleButtons[0].ContextMenuItems.Last();
            remove.MenuItemClickedCommand.Execute(null);
            Assert.Equal(new long[] { 2, 3 }, buttons.GetVisiblePanicButtonIds());
            // Choosing Fire, id 1, from the menu of the button at index 1 replaces id 3 in place,
            // which gives 2, 1.
            var replaceWithFire = buttons.VisibleButtons[1].ContextMenuItems.Single(item => item.Title == "Fire");
            replaceWithFire.MenuItemClickedCommand.Execute(replaceWithFire.PanicButton);
            Assert.Equal(new long[] { 2, 1 }, buttons.GetVisiblePanicButtonIds());

            // Index 2 is past the two visible buttons and -1 is before them. Both calls leave the
            // list unchanged and raise no event, so only the two real edits are counted.
            buttons.RemoveVisibleButtonAt(2);
            buttons.ReplaceVisibleButtonAt(-1, user.panic_buttons[0]);
            Assert.Equal(new long[] { 2, 1 }, buttons.GetVisiblePanicButtonIds());
            Assert.Equal(2, changes);

            // Buttons made without a context menu, as the status screen's design data.
            var designButtons = new PanicButtonsViewModel(new ObservableCollection<PanicButtonViewModel> { new PanicButtonViewModel(), new PanicButtonViewModel() });
            // These buttons were built with no context menu, and removing one must still shrink
            // the collection.
            designButtons.RemoveVisibleButtonAt(0);
            Assert.Single(designButtons.VisibleButtons);
        }

        [Fact]
        public void StartingARunningDeviceServiceReportsTheDeviceStateAgain()
        {
            // Each Start reports the device state through DeviceConnectionLost, whose flag tells
            // whether the device exists. Waiting for one report before the second Start shows that
            // the second call makes its own report and is not skipped because the service is
            // already running.
            var service = new PanicButtonDeviceService("VID_1D34&PID_000D");
            var reports = new ConcurrentQueue<bool>();
            service.DeviceConnectionLost += (sender, deviceExists) => reports.Enqueue(deviceExists);

            // StatusViewModel.Enable starts it again on every reconnect; no device is found here.
            service.Start();
            Assert.True(BackendFixture.WaitUntil(() => reports.Count == 1));
            service.Start();
            Assert.True(BackendFixture.WaitUntil(() => reports.Count == 2));
            service.Stop();

            Assert.Equal(new[] { false, false }, reports);
            // The size that setupapi checks in cbSize: SP_DEVINFO_DATA ends in a pointer-sized field.
            Assert.Equal(IntPtr.Size == 8 ? 32 : 28, Marshal.SizeOf(typeof(SpDeviceInterfaceData)));
        }

        [Fact]
        public async Task PanicButtonSendsTheAlertAndTheStatusTellsTheOutcome()
        {
            var restService = await _backend.SignIn("alice", "alice-pass");
            var alertService = new AlertService(restService);
            var userService = new UserService(restService);
            // The status screen is wired to real services over the first account's session, and
            // its PanicButtons get the screen's own SendSosCommand, so a button's send goes
            // through the status screen.
            var status = new StatusViewModel(new AlertTrackerService(alertService), new ConnectionService(restService, null),
                alertService, userService, new PanicButtonDeviceService("VID_1D34&PID_000D"));
            status.PanicButtons = new PanicButtonsViewModel(await userService.GetUserModel(), status.SendSosCommand);
            var fire = status.PanicButtons.VisibleButtons[0];

            fire.SendTemplateCommand.Execute(fire.Button);
            // CanSendSos becomes true again once the send finishes, so waiting for it waits for
            // the outcome.
            Assert.True(BackendFixture.WaitUntil(() => status.CanSendSos));

            // Success is shown by exclusion: the status text is not empty, not the sending text
            // and not the failure text for Fire.
            Assert.DoesNotContain(status.StatusText, new[] { null, string.Format(Resources.Status_SendingMessage, "Fire"),
                string.Format(Resources.Status_MessageSendingFailed, "Fire") });
            var bob = new AlertService(await _backend.SignIn("bob", "bob-pass"));
            // Another account loading alerts from one minute back must find a Fire alarm message
            // with a positive Ack id, so the server stored the alert.
            Assert.Contains(await bob.Load(System.DateTime.UtcNow.AddMinutes(-1)), message => message.Title == "Fire alarm" && message.Ack.Id > 0);

            // With the sender's session closed on the server, the second send is refused and the
            // status shows the failure text for Fire.
            _backend.CloseSession(restService.ActiveSessionKey);
            fire.SendTemplateCommand.Execute(fire.Button);
            Assert.True(BackendFixture.WaitUntil(() => status.CanSendSos));
            Assert.Equal(string.Format(Resources.Status_MessageSendingFailed, "Fire"), status.StatusText);
        }
    }
}
