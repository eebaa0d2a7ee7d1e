/*
 * Starts the application: reads command-line flags, claims the InstanceGuard and quits if that
 * fails, and may check for updates. It then applies the UI culture, builds the shared services
 * MainWindow later reads from this object, and encrypts and upgrades user settings before opening
 * the main window. Recovery works by relaunching the executable with flags, through
 * RestartAndShutDown, which always appends RESTART. The settings failure path and the
 * unhandled-exception handler both use that relaunch.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using NLog;
using Bradenix.Services;
using Bradenix.UsbDevice;
using Bradenix.Util;
using AutoUpdaterDotNET;
using Newtonsoft.Json;

namespace Bradenix
{
    public partial class App
    {
        /// <summary>
        /// Name of the embedded JSON resource holding the array of endpoint strings passed to
        /// ConfigurationService.
        /// </summary>
        private const string MULTIHOST_ENDPOINTS_RESOURCE_NAME = "Bradenix.Assets.multihost-endpoints.json";
        private const string ApplicationName = "Bradenix";
        private const string RestartAfterInstallationArgument = "RESTARTAFTERINSTALLATION";
        private const string FailureModeArgument = "FAILUREMODE";
        private const string PostponeUpdatesArgument = "POSTPONEUPDATES";
        private const string RestartArgument = "RESTART";
        private const string NoSettingsResetArgument = "NOSETTINGSRESET";
        /// <summary>
        /// Prefix form of the culture override; the value follows the equals sign, e.g.
        /// CULTURE=fi-FI.
        /// </summary>
        private const string Culture = "CULTURE=";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string _assemblyLocation;
        /// <summary>
        /// Set by the FAILUREMODE argument; it stops further restarts into failure mode and changes
        /// how a settings failure is handled.
        /// </summary>
        private bool _failureMode;
        /// <summary>
        /// Set by NOSETTINGSRESET; once set, a settings failure in failure mode carries on instead
        /// of deleting the settings file again.
        /// </summary>
        private bool _noSettingsReset;

        public IConfigurationService ConfigurationService { get; set; }
        public IRestService RestService { get; set; }
        public IAlertTrackerService AlertTrackerService { get; set; }
        public IAttachmentService AttachmentService { get; set; }
        public IAzureADAuthenticationService AzureADAuthenticationService { get; set; }
        public IConnectionService ConnectionService { get; set; }
        public IAlertService AlertService { get; set; }
        public PanicButtonDeviceService UsbPanicButtonService { get; set; }
        public IUserService UserService { get; set; }
        public IPasswordService PasswordService { get; set; }
        public InstanceGuard InstanceGuard { get; private set; }
        /// <summary>
        /// MinValue means no postponement, so the update check runs unless POSTPONEUPDATES moved
        /// this into the future.
        /// </summary>
        public DateTime PostponeUpdateTimeUtc { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Counts processes sharing this process's name, this one included, so a value above 1
        /// means another copy is still running.
        /// </summary>
        protected int CurrentProcessCount => Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;

        protected override void OnStartup(StartupEventArgs e)
        {
            _assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var executionDirectory = Path.GetDirectoryName(_assemblyLocation) ?? "";
            try
            {
                // A FileNotFoundException is swallowed, leaving LogManager.Configuration as it
                // was; other exceptions propagate.
                LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(executionDirectory, "NLog.config"));
            }
            catch (FileNotFoundException)
            {
            }
            // Hooked before argument handling so crashes from here on reach the restart logic in
            // CurrentDomain_UnhandledException.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Only when RESTARTAFTERINSTALLATION is the sole argument: same-named processes are
            // killed, a fresh copy is launched with no arguments, and this process exits without
            // claiming the instance guard or building services.
            if (e.Args.Length == 1 && e.Args[0] == RestartAfterInstallationArgument)
            {
                CheckAndStopOtherInstances();
                Logger.Info("Restarting Bradenix after installation...");
                Process.Start(_assemblyLocation);
                Logger.Info("Another process started");
                Shutdown();
                return;
            }

            // Starts from the thread's UI culture; a valid CULTURE= argument replaces it and an
            // invalid one is logged and ignored.
            var uiCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            // Arguments are handled in order, so RESTART's wait (appended last by
            // RestartAndShutDown) runs after the other flags are recorded and before the instance
            // guard is claimed. Unknown arguments are ignored.
            foreach (var argument in e.Args)
            {
                if (argument == FailureModeArgument)
                {
                    _failureMode = true;
                    Logger.Warn("Failure mode detected.");
                }
                else if (argument == PostponeUpdatesArgument)
                {
                    // Measured from this startup, so within this process the postponement is
                    // always in the future and the update check below is skipped.
                    PostponeUpdateTimeUtc = DateTime.UtcNow.AddDays(1);
                    Logger.Info($"Checking for software updates is postponed until {PostponeUpdateTimeUtc:F}");
                }
                else if (argument == RestartArgument)
                {
                    Logger.Info("Restart detected. Waiting for first instance to shut down. Current process count {0}", CurrentProcessCount);
                    WaitForOtherInstanceShutdown();
                }
                else if (argument == NoSettingsResetArgument)
                {
                    _noSettingsReset = true;
                }
                else if (argument.StartsWith(Culture, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Info("Detected culture override parameter: " + argument);
                    // e.g. "culture=fi-FI" matches the prefix ignoring case and yields "fi-FI"; a
                    // bare "CULTURE=" yields an empty string and is skipped.
                    var cultureString = argument.Substring(Culture.Length);
                    if (!string.IsNullOrEmpty(cultureString))
                    {
                        try
                        {
                            uiCulture = new CultureInfo(cultureString);
                        }
                        catch (Exception exception)
                        {
                            Logger.Warn("Could not create culture from parameter value: " + cultureString);
                            Logger.Debug($"Culture override exception: {exception}");
                        }
                    }
                }
            }

            InstanceGuard = new InstanceGuard();
            // If the claim fails the app shuts down before any update check, service creation or
            // main window.
            if (!InstanceGuard.TryClaim())
            {
                Shutdown();
                return;
            }
            var version = AssemblyName.GetAssemblyName(_assemblyLocation).Version.ToString();
            Logger.Info("Starting {0}. Version: {1}", ApplicationName, version);


            if (PostponeUpdateTimeUtc < DateTime.UtcNow)
            {
                AutoUpdater.Start("https://updates.example/windows/VersionInfo.xml");
            }
            else
            {
                Logger.Info($"Skipped software update check. Update checks are postponed until {PostponeUpdateTimeUtc:F}");
            }

            UseSingleCulture(uiCulture);
            base.OnStartup(e);

            // Outside the try below, so a missing resource or bad JSON does not go through the
            // settings recovery path.
            var endpoints = LoadEndpointsFromResourceFile(MULTIHOST_ENDPOINTS_RESOURCE_NAME);

            // ConfigurationService comes first because RestService and the authentication service
            // take it; the rest are wired from RestService and each other. MainWindow reads these
            // properties, so they must be set before StartupUri opens it.
            ConfigurationService = new ConfigurationService(ApplicationName, version, endpoints);
            RestService = new RestService(ConfigurationService);
            AlertService = new AlertService(RestService);
            AlertTrackerService = new AlertTrackerService(AlertService);
            AzureADAuthenticationService = new AzureADAuthenticationService(ConfigurationService);
            AttachmentService = new AttachmentService(RestService);
            UsbPanicButtonService = new PanicButtonDeviceService("VID_1D34&PID_000D");
            ConnectionService = new ConnectionService(RestService, AzureADAuthenticationService);
            UserService = new UserService(RestService);
            PasswordService = new PasswordService(RestService);

            // e.g. a corrupt settings file: run one fails and restarts with FAILUREMODE RESTART;
            // run two fails again, deletes the file and restarts with FAILUREMODE NOSETTINGSRESET
            // RESTART; run three starts without the user settings file.
            try
            {
                EncryptConfigSection();
                CheckAndUpgradeSettings();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load settings.");
                // If in FAILUREMODE there are chances that settings file is corrupted. Letting the user to fix it manually.
                if (!_failureMode)
                {
                    RestartAndShutDown(FailureModeArgument);
                    return;
                }
                // If settings load fails with arguments: FAILUREMODE NOSETTINGSRESET we don't want to load settings in failure mode.
                // Instead keeping default settings.
                if (!_noSettingsReset)
                {
                    Logger.Info("Settings load error on failure mode. Settings file might be corrupted. Deleting it to restore default settings.");
                    DeleteUserSettingsFile();
                    RestartAndShutDown($"{FailureModeArgument} {NoSettingsResetArgument}");
                    return;
                }
                Logger.Warn("Settings load error on failure mode with NORESETSETTINGS. Settings file might be corrupted. Most probably app will not work properly.");
            }
            // Every early return above leaves StartupUri unset, so the main window opens only when
            // startup reaches this point.
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("Exit.");
            base.OnExit(e);
        }

        /// <summary>
        /// Removes the per-user roaming config file so the next run starts from default settings;
        /// File.Delete does not throw when the file is already absent.
        /// </summary>
        private static void DeleteUserSettingsFile()
        {
            Logger.Info("Deleting user settings file...");
            // By default this should be the way to get exe config path
            var userConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);
            string configPath = userConfig.FilePath;
            File.Delete(configPath);
            Logger.Info("User settings file deleted ({0})", configPath);
        }

        /// <summary>
        /// Kills other processes with the same executable name, skipping this one by process id. A
        /// failed kill is logged and the loop moves on to the next process.
        /// </summary>
        private static void CheckAndStopOtherInstances()
        {
            var current = Process.GetCurrentProcess();
            var currentName = Path.GetFileNameWithoutExtension(current.MainModule.FileName);
            var currentId = current.Id;

            var processesWithCurrentName = Process.GetProcessesByName(currentName);

            foreach (var process in processesWithCurrentName)
            {
                if (currentId != process.Id)
                {
                    // This proceeds only when the current process name occurs within "Bradenix",
                    // ignoring case. Otherwise the method returns before killing anything. The
                    // check runs only once another process is found.
                    var indexOf = CultureInfo.InvariantCulture.CompareInfo.IndexOf("Bradenix", currentName, CompareOptions.IgnoreCase);
                    if (indexOf < 0)
                    {
                        Logger.Warn($"Current process name {currentName} does not relate to Bradenix. Will not attempt stopping suspected duplicate processes.");
                        return;
                    }

                    Logger.Warn("Found another Bradenix process during installation procedure. Trying to stop it...");
                    try
                    {
                        process.Kill();
                        Logger.Info("Another process stopped.");
                    }
                    catch (Exception e)
                    {
                        Logger.Warn($"Could not stop another Bradenix process. Exception: {e.Message}.");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the embedded resource as text and deserializes it as a JSON string array; a
        /// missing resource gives a null stream, which the StreamReader constructor rejects with
        /// ArgumentNullException.
        /// </summary>
        private string[] LoadEndpointsFromResourceFile(string resourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<string[]>(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Applies one culture to formatting on the current thread, as the default for new threads,
        /// and to the WPF Language property so bindings format with it. Metadata for a type may be
        /// overridden only once, so this must run a single time per process.
        /// </summary>
        private void UseSingleCulture(CultureInfo culture)
        {
            Logger.Debug("Setting application culture: " + culture.DisplayName);
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof (FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culture.Name)));
        }

        /// <summary>
        /// Picks the relaunch flags after a crash. e.g. an updater failure in normal mode restarts
        /// with "POSTPONEUPDATES RESTART", or "FAILUREMODE POSTPONEUPDATES RESTART" in failure
        /// mode. Any other terminating crash restarts with FAILUREMODE, except when already in
        /// failure mode, which prevents a restart loop.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If the exception is terminating the CLR then do some reporting job before termination.
            if (e.IsTerminating)
            {
                try
                {
                    var ex = e.ExceptionObject as Exception;
                    // The updater is recognised by its type name appearing in the exception text,
                    // which includes the stack trace.
                    if (ex != null && ex.ToString().Contains("AutoUpdaterDotNET.AutoUpdater."))
                    {
                        // In AutoUpdaterDotNET issue to NuGet package
                        // https://stackoverflow.com/questions/36250490/first-chance-exceptions-in-autoupdater-dotnet-client
                        Logger.Error("Failed to check for updates. Reason: " + ex.Message);
                        Logger.Debug(ex, "Failed to check for updates.");
                        var args = _failureMode ? $"{FailureModeArgument} {PostponeUpdatesArgument}" : PostponeUpdatesArgument;
                        RestartAndShutDown(args);
                    }
                    else
                    {
                        Logger.Fatal(ex, "Terminating unhandled exception occurred.");
                        if (!_failureMode)
                        {
                            RestartAndShutDown(FailureModeArgument);
                        }
                    }
                }
                finally
                {
                    // Logged in finally so the termination is recorded even if restarting throws.
                    Logger.Info("Terminated because of unhandled exception.");
                }

            }
            else
            {
                Logger.Error(e.ExceptionObject as Exception, "Unhandled exception occurred.");
            }
        }

        /// <summary>
        /// Launches a new copy of this executable with the given space-separated flags plus
        /// RESTART, then shuts this one down; RESTART makes the new copy wait for this process to
        /// exit before claiming the instance guard.
        /// </summary>
        private void RestartAndShutDown(string args)
        {
            Logger.Warn($"Restarting Bradenix with '{args}' arguments...");
            args += $" {RestartArgument}";
            Process.Start(_assemblyLocation, args);
            Logger.Info("Another process started");
            Shutdown();
        }

        /// <summary>
        /// Polls once per second, at most 10 times (about 10 seconds), until this is the only
        /// process with its name; it then continues either way and only warns if others remain.
        /// </summary>
        private void WaitForOtherInstanceShutdown()
        {
            for (var i = 0; i < 10 && CurrentProcessCount > 1; i++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            Logger.Info("Continuing startup sequence.");
            if (CurrentProcessCount > 1)
            {
                Logger.Warn("Current process count {0}. Most probably another instance failed to exit and because of that this instance startup will fail", CurrentProcessCount);
            }
        }

        /// <summary>
        /// When the UpgradeRequired setting is true, copies values from the previous version's
        /// settings, clears the flag so this block is skipped on later starts, sets
        /// AlertSoundEnabled separately, and saves.
        /// </summary>
        private void CheckAndUpgradeSettings()
        {
            if (Bradenix.Properties.Settings.Default.UpgradeRequired)
            {
                Logger.Info("Settings upgrade required. Upgrading...");
                Bradenix.Properties.Settings.Default.Upgrade();
                Bradenix.Properties.Settings.Default.UpgradeRequired = false;
                Bradenix.Properties.Settings.Default.AlertSoundEnabled = GetAlertSoundSettingValue();
                Bradenix.Properties.Settings.Default.Save();
                Logger.Info("Settings upgraded.");
            }
        }

        /// <summary>
        /// On a new installation the current value is kept; otherwise the previous version's value
        /// is used when it is a bool, and a missing or non-bool value turns the sound off.
        /// </summary>
        private bool GetAlertSoundSettingValue()
        {
            if (IsNewInstallation())
            {
                return Bradenix.Properties.Settings.Default.AlertSoundEnabled;
            }

            var value = Bradenix.Properties.Settings.Default.GetPreviousVersion("AlertSoundEnabled");
            if (value == null || value.GetType() != typeof(bool))
            {
                return false;
            }

            return (bool)value;
        }

        /// <summary>
        /// A missing previous-version UpgradeRequired value is taken to mean no earlier settings
        /// exist.
        /// </summary>
        private bool IsNewInstallation()
        {
            var upgradeSettingValue = Bradenix.Properties.Settings.Default.GetPreviousVersion("UpgradeRequired");
            return upgradeSettingValue == null;
        }

        /// <summary>
        /// Clears private static state in ConfigurationManager and ClientConfigPaths through
        /// reflection so the next configuration access builds it afresh.
        /// </summary>
        private void ResetConfigMechanism()
        {
            typeof(ConfigurationManager)
                .GetField("s_initState", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, 0);

            typeof(ConfigurationManager)
                .GetField("s_configSystem", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, null);

            typeof(ConfigurationManager).Assembly.GetTypes()
                .Where(x => x.FullName == "System.Configuration.ClientConfigPaths")
                .First()
                .GetField("s_current", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, null);
        }

        /// <summary>
        /// Encrypts the userSettings section of the per-user roaming config with the DPAPI
        /// provider, but only when the section exists, is not already protected and is not locked.
        /// ForceSave with a full save writes the encrypted section, then the configuration caches
        /// are reset.
        /// </summary>
        private void EncryptConfigSection()
        {
            // https://blogs.msdn.microsoft.com/shawnfa/2004/08/28/encrypting-configuration-sections/
            var userConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);
            // .Net adds Bradenix.Properties.Settings after assembly name
            var section = userConfig.GetSection("userSettings/Bradenix.Properties.Settings");

            if (section != null)
            {
                // Secure saved config
                // https://msdn.microsoft.com/en-us/library/53tyfkaw(v=vs.110).aspx
                if (!section.SectionInformation.IsProtected && !section.ElementInformation.IsLocked)
                {
                    section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                    section.SectionInformation.ForceSave = true;
                    userConfig.Save(ConfigurationSaveMode.Full);
                    ResetConfigMechanism();
                }
            }
        }

        
    }
}
