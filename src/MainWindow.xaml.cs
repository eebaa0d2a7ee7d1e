/*
 * Hosts the main view model and the tray icon, and opens one window per incoming alert. The
 * constructor takes the shared services from the running App, so it only works once App.OnStartup
 * has built them. Closing or minimizing only hides the window; it returns through the tray icon or
 * the view model's ActivationRequired event. The tray's Exit item shuts the application down.
 * Alert windows are tracked by message Id so an alert already shown is not opened twice, and
 * closing one silences that alert.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using NLog;
using Bradenix.ViewModels;
using Forms = System.Windows.Forms;

namespace Bradenix
{
    public partial class MainWindow
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private Forms.NotifyIcon _notifyIcon;
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Open alert windows keyed by alert message Id; an entry is added when a window opens and
        /// removed when it closes.
        /// </summary>
        private readonly Dictionary<int, AlertWindow> _activeAlertWindows = new Dictionary<int, AlertWindow>();

        public MainWindow()
        {
            if (!(Application.Current is App app))
            {
                throw new ApplicationException("Application could not be loaded.");
            }

            Icon = GetApplicationIcon();

            _mainViewModel = new MainViewModel(app.RestService,
                app.AlertTrackerService,
                app.AttachmentService,
                app.ConnectionService,
                app.AlertService,
                app.UserService,
                app.InstanceGuard,
                app.UsbPanicButtonService,
                app.AzureADAuthenticationService,
                app.PasswordService);

            _mainViewModel.ActivationRequired += MainViewModel_ActivationRequired;
            _mainViewModel.AlertReceived += MainViewModel_AlertReceived;
            _mainViewModel.LoginStatusChanged += MainViewModel_LoginStatusChanged;

            DataContext = _mainViewModel;
            InitializeComponent();
            InitializeSystemTrayIcon();
        }

        private void MainViewModel_LoginStatusChanged(object sender, bool isUserLoggedIn)
        {
            RefreshSystemTrayIcon(isUserLoggedIn);
        }

        /// <summary>
        /// Converts the System.Drawing icon into a WPF image: the icon is saved to memory, the
        /// stream is rewound because Save leaves it at the end, and OnLoad caching reads all pixels
        /// before the stream is disposed.
        /// </summary>
        private BitmapFrame GetApplicationIcon()
        {
            using (var memoryStream = new MemoryStream())
            {
                GetResourceIcon().Save(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
                return BitmapFrame.Create(memoryStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }

            base.OnStateChanged(e);
        }

        /// <summary>
        /// Cancelling turns every close request into a hide, so the close button does not destroy
        /// the main window.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();

            base.OnClosing(e);
        }

        /// <summary>
        /// Rebuilds the whole tray menu on each login change: signed in gives a sign-out item,
        /// signed out gives an exit item, alongside About. Fresh items each time keep handlers from
        /// stacking on old ones.
        /// </summary>
        private void RefreshSystemTrayIcon(bool isUserLoggedIn)
        {
            var logoutMenuItem = new Forms.MenuItem { Index = 0 };
            if (isUserLoggedIn)
            {
                logoutMenuItem.Text = Properties.Resources.Login_SignOut;
                logoutMenuItem.Click += LogoutMenuItem_Click;
            }
            else
            {
                logoutMenuItem.Text = Properties.Resources.Login_Exit;
                logoutMenuItem.Click += ExitMenuItem_Click;
            }

            var aboutMenuItem = new Forms.MenuItem { Index = 1 };
            aboutMenuItem.Text = Properties.Resources.About;
            aboutMenuItem.Click += AboutMenuItem_Click;

            var contextMenu = new Forms.ContextMenu();
            contextMenu.MenuItems.Add(aboutMenuItem);
            contextMenu.MenuItems.Add(logoutMenuItem);

            _notifyIcon.ContextMenu = contextMenu;
        }

        private void InitializeSystemTrayIcon()
        {
            _notifyIcon = new Forms.NotifyIcon
            {
                Icon = GetResourceIcon(),
                Visible = true
            };

            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            RefreshSystemTrayIcon(false);
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // The tray icon is removed before the application shuts down.
            _notifyIcon.Visible = false;
            Application.Current.Shutdown();
        }

        private Icon GetResourceIcon()
        {
            return Properties.Resources.Bradenix_icon;
        }

        private void LogoutMenuItem_Click(object sender, EventArgs e)
        {
            _mainViewModel.Logout();
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            new AboutWindow
            {
                Icon = GetApplicationIcon()
            }.ShowDialog();
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ActivateWindow();
        }

        private void ActivateWindow()
        {
            // Topmost is set only around Show and restore to bring the window to the front, then
            // cleared so it does not stay above other windows.
            Topmost = true;

            Show();

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Topmost = false;
        }

        private void MainViewModel_AlertReceived(object sender, AlertViewModel alertViewModel)
        {
            // Alerts whose Id already has an open window are dropped. Dispatcher.Invoke runs the
            // creation on the UI thread and blocks the caller until it is done.
            if (!_activeAlertWindows.ContainsKey(alertViewModel.Message.Id))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CreateAlertWindow(alertViewModel);
                });
            }
        }

        private void CreateAlertWindow(AlertViewModel alertViewModel)
        {
            // The company name becomes the title prefix; a null or empty name falls back to the
            // window's default prefix.
            AlertWindow alertWindow = new AlertWindow(_mainViewModel.CompanyName)
            {
                Icon = GetApplicationIcon(),
                FlowDirection = FlowDirection,
                Topmost = true,
                AlertViewModel = alertViewModel,
                WindowState = WindowState.Maximized
            };
            // Closing removes the entry so the same alert Id can open a window again later, and
            // silences the alert.
            alertWindow.Closed += (a, b) =>
            {
                Logger.Info($"Silencing alert {alertViewModel.Message?.Id}.");
                _activeAlertWindows.Remove(alertViewModel.Message.Id);
                alertViewModel.Silence();
            };

            // Dictionary.Add throws on a duplicate Id; MainViewModel_AlertReceived checks for one
            // first.
            _activeAlertWindows.Add(alertViewModel.Message.Id, alertWindow);
            alertWindow.Show();
            alertWindow.Activate();
            // Topmost is dropped after activation so the alert comes to the front without staying
            // pinned above other windows.
            alertWindow.Topmost = false;
        }

        private void MainViewModel_ActivationRequired(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(ActivateWindow);
        }
    }
}
