/*
 * Keeps one action report log per connected device, all writing through a single LogStorage, and
 * keeps that storage's activation, folder and retention time in step with application preferences.
 * StartService checks the three injected services, computes the default folder, creates the
 * storage and reads preferences. Reading preferences also subscribes to preference changes and may
 * prune old dated folders. While enabled, logs are created for devices already present once the
 * device manager is started, or later when its state changes to Started. From then on, logs follow
 * its identify, initialize and remove events. StopService detaches these device handlers and the
 * preference handler, and prepares the storage for exit.
 */
using Nokia.CareSuite.Framework.Diagnostics;
using Nokia.CareSuite.Framework.Preferences;
using Nokia.CareSuite.Framework.Service;
using Nokia.CareSuite.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    public sealed class ActionReportLogManager : ServiceBase, IActionReportLogManager
    {
        #region Fields
        /// <summary>
        /// Full names of the preferences read at start and matched in OnPreferenceChanged; the
        /// common log location and the folder name are combined into the storage folder.
        /// </summary>
        private const string PreferenceFullNameUseDefaultFolder = "CommonLogs/UseDefaultFolder";
        private const string PreferenceFullNameLogLocation = "CommonLogs/CommonLogsLocation";
        private const string PreferenceFullNameFolder = "ActionReportLog/Folder";
        private const string PreferenceFullNameEnabled = "ActionReportLog/Enabled";
        private const string PreferenceFullNameStorageTime = "ActionReportLog/StorageTime";

        /// <summary>
        /// Open logs keyed by the id ActionReportLog.GetActionReportLogId derives from a device;
        /// keys are added by CreateLogForDevice and removed by OnDeviceRemoved, so each id maps to
        /// at most one live log.
        /// </summary>
        private readonly Dictionary<string, ActionReportLog> actionReportLogs = new Dictionary<string, ActionReportLog>();
        /// <summary>
        /// Serializes the three device event handlers against each other, since a Dictionary is not
        /// synchronized by itself.
        /// </summary>
        private readonly object lockObject = new object();

        private bool enabled;
        /// <summary>
        /// Created in StartService and shared by every log; the setters below push values into it
        /// only once it exists, so values set earlier stay in the fields alone.
        /// </summary>
        private LogStorage logStorage;

        private string storageFolder;
        private int storageTime;
        private bool useDefaultFolder;
        /// <summary>
        /// Computed once in StartService from the location preference's DefaultValue, before
        /// ReadPreferences needs it.
        /// </summary>
        private string defaultLogLocation;
        #endregion

        #region Events
        public event EventHandler<EventArgs> EnabledChanged;
        #endregion

        #region Properties
        /// <summary>
        /// Must be set before StartService and before Enabled changes value, because the Enabled
        /// setter reads its ServiceState on every change.
        /// </summary>
        public IDeviceManager DeviceManager { get; set; }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // SetActivationStatus receives the value on every assignment, but
                // re-initialization and EnabledChanged happen only on a real change; setting true
                // twice raises the event once.
                bool statusChanged = enabled != value;
                enabled = value;
                if (logStorage != null)
                {
                    logStorage.SetActivationStatus(Enabled);
                }
                if (statusChanged)
                {
                    // With the new value true this creates logs for present devices; with false,
                    // CreateLogForDevice returns early, so existing logs stay and no new ones are
                    // made.
                    if (DeviceManager.ServiceState == ServiceState.Started)
                    {
                        InitializeActionReportLogging();
                    }
                    // Copying the handler first keeps a subscriber that detaches between the null
                    // check and the call from causing a null invocation.
                    EventHandler<EventArgs> enabledChangedHandler = EnabledChanged;
                    if (enabledChangedHandler != null)
                    {
                        enabledChangedHandler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public ExceptionService ExceptionService { get; set; }

        public ApplicationPreferencesManager PreferencesManager { get; set; }

        private string StorageFolder
        {
            get
            {
                return storageFolder;
            }
            set
            {
                storageFolder = value;
                if (logStorage != null)
                {
                    logStorage.SetPath(StorageFolder);
                }
            }
        }

        private int StorageTime
        {
            get
            {
                return storageTime;
            }
            set
            {
                storageTime = value;
                if (logStorage != null)
                {
                    // Convert.ToUInt32 throws OverflowException for a negative value, after the
                    // field has already been stored.
                    logStorage.SetStorageTime(Convert.ToUInt32(StorageTime));
                }
            }
        }

        private bool UseDefaultFolder
        {
            get
            {
                return useDefaultFolder;
            }
            set
            {
                useDefaultFolder = value;
                // The default folder uses the location computed at start; otherwise the user's
                // location preference is re-read and combined with the folder name.
                if (UseDefaultFolder)
                {
                    StorageFolder = defaultLogLocation;
                }
                else
                {
                    StorageFolder = GetUserDefinedLogLocation();
                }
            }
        }
        #endregion

        #region Methods
        private string GetDefaultLogLocation()
        {
            // Uses the location preference's DefaultValue, not its current Value, expanded for
            // environment variables; a default of D:\Logs with folder ActionReport gives
            // D:\Logs\ActionReport.
            string defaultFolderFromPreference = EnvironmentVariableExpander.Expand(PreferencesManager.GetPreference<string>(PreferenceFullNameLogLocation).DefaultValue);
            string folderFromPreference = PreferencesManager.GetPreference<string>(PreferenceFullNameFolder).Value;

            return System.IO.Path.Combine(defaultFolderFromPreference, folderFromPreference);
        }

        private string GetUserDefinedLogLocation()
        {
            // Same combination as GetDefaultLogLocation, but from the preference's current Value.
            string userFolderFromPreference = EnvironmentVariableExpander.Expand(PreferencesManager.GetPreference<string>(PreferenceFullNameLogLocation).Value);
            string folderFromPreference = PreferencesManager.GetPreference<string>(PreferenceFullNameFolder).Value;

            return System.IO.Path.Combine(userFolderFromPreference, folderFromPreference);
        }

        /// <summary>
        /// Returns the device's log, creating it on first request; null means the device yields no
        /// log id, or logging is disabled and no log exists for it yet. A null device, null
        /// connection or empty connection id throws ArgumentNullException.
        /// </summary>
        public IActionReportLog GetLog(IDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device", "The device cannot be null.");
            }

            if (device.Connection == null)
            {
                throw new ArgumentNullException("device", "The connection cannot be null.");
            }

            if (string.IsNullOrEmpty(device.Connection.Id))
            {
                throw new ArgumentNullException("device", "The connection id cannot be null nor empty.");
            }

            ActionReportLog actionReportLog;

            string actionReportLogId = ActionReportLog.GetActionReportLogId(device);

            if (string.IsNullOrEmpty(actionReportLogId))
            {
                return null;
            }

            // CreateLogForDevice does nothing while disabled, so the second lookup tells whether a
            // log now exists.
            if (!actionReportLogs.TryGetValue(actionReportLogId, out actionReportLog))
            {
                CreateLogForDevice(device);
            }

            if (!actionReportLogs.TryGetValue(actionReportLogId, out actionReportLog))
            {
                return null;
            }

            return actionReportLog;
        }

        /// <summary>
        /// Throws InvalidOperationException unless DeviceManager, ExceptionService and
        /// PreferencesManager are all set.
        /// </summary>
        public override void StartService()
        {
            if (DeviceManager == null)
            {
                throw new InvalidOperationException("The ActionReportLogManager cannot be started before setting the DeviceManager property.");
            }

            if (ExceptionService == null)
            {
                throw new InvalidOperationException("The ActionReportLogManager cannot be started before setting the ExceptionService property.");
            }

            if (PreferencesManager == null)
            {
                throw new InvalidOperationException("The ActionReportLogManager cannot be started before setting the PreferencesManager property.");
            }

            // Order matters: the UseDefaultFolder setter run by ReadPreferences reads
            // defaultLogLocation, and the storage must exist for the setters to push the read
            // values into it.
            defaultLogLocation = GetDefaultLogLocation();
            logStorage = new LogStorage();
            ReadPreferences();

            // If the connectivity library is already loaded, initialize action report logging right away, otherwise
            // wait until the connectivity library is loaded.
            if (DeviceManager.ServiceState == ServiceState.Started)
            {
                InitializeActionReportLogging();
            }
            else
            {
                // OnDeviceManagerServiceStateChanged detaches itself once it sees Started, so this
                // path initializes once.
                DeviceManager.ServiceStateChanged += OnDeviceManagerServiceStateChanged;
            }

            base.StartService();
            CareSuiteTracer<ActionReportLogManager>.WriteInformation("ActionReportLogManager service has started.");
        }

        public override void StopService()
        {
            try
            {
                if (logStorage != null)
                {
                    logStorage.PrepareExit();
                }

                if (DeviceManager != null)
                {
                    // Detached so a stopped manager no longer creates, updates or removes logs on
                    // device events.
                    DeviceManager.DeviceIdentified -= OnDeviceIdentified;
                    DeviceManager.DeviceInitialized -= OnDeviceInitialized;
                    DeviceManager.DeviceRemoved -= OnDeviceRemoved;
                }

                if (PreferencesManager != null)
                {
                    // Subscribed again by ReadPreferences when the service starts.
                    PreferencesManager.PreferenceChanged -= OnPreferenceChanged;
                }

                base.StopService();
                CareSuiteTracer<ActionReportLogManager>.WriteInformation("ActionReportLogManager service has stopped.");
            }
            catch (Exception exception)
            {
                // Any failure in the stopping steps marks the service Malfunctioned and is
                // rethrown wrapped in ServiceMalfunctionedException.
                ServiceState = ServiceState.Malfunctioned;
                throw new ServiceMalfunctionedException("An error occurred while attempting to stop the ActionReportLogManager service.", exception);
            }
        }

        public void CancelWriting(string actionReportLogId)
        {
            // The id must name a log still held in the dictionary, since GetLogByLogId returns
            // null otherwise; a null id makes TryGetValue throw ArgumentNullException.
            GetLogByLogId(actionReportLogId).ClearItems();
        }

        public void RetryWriting(string actionReportLogId)
        {
            // Calls the same ReportRemovedProduct that OnDeviceRemoved uses, on the log held under
            // that id.
            GetLogByLogId(actionReportLogId).ReportRemovedProduct(actionReportLogId);
        }

        /// <summary>
        /// Returns null when no log is held under the id.
        /// </summary>
        internal ActionReportLog GetLogByLogId(string logId)
        {
            ActionReportLog actionReportLog;
            actionReportLogs.TryGetValue(logId, out actionReportLog);
            return actionReportLog;
        }

        private void CreateLogForDevice(IDevice device)
        {
            // Returns silently while disabled; callers then find no log, and GetLog returns null.
            if (!Enabled)
            {
                return;
            }

            if (device == null)
            {
                throw new ArgumentNullException("device", "The device cannot be null.");
            }

            if (device.Connection == null)
            {
                throw new ArgumentNullException("device", "The connection cannot be null.");
            }

            if (string.IsNullOrEmpty(device.Connection.Id))
            {
                throw new ArgumentNullException("device", "The connection id cannot be null nor empty.");
            }

            ActionReportLog actionReportLog;

            string actionReportLogId = ActionReportLog.GetActionReportLogId(device);

            // An empty id and an id already held are both ignored, so calling this twice for one
            // device creates one log.
            if (!string.IsNullOrEmpty(actionReportLogId))
            {
                if (!actionReportLogs.ContainsKey(actionReportLogId))
                {
                    // Needs logStorage from StartService; the back-reference is set on each
                    // creation, and the log is stored before SetDevice runs on it.
                    logStorage.ActionReportLogManager = this;
                    actionReportLog = new ActionReportLog(logStorage, actionReportLogId);
                    actionReportLogs.Add(actionReportLogId, actionReportLog);
                    actionReportLog.SetDevice(device);
                }
            }
        }

        private void DeleteTooOldFiles()
        {
            try
            {
                // Only direct subfolders whose names parse as a date under the current culture are
                // candidates. With StorageTime 30, a folder dated 31 days and some hours ago has
                // Days 31 > 30 and is deleted, while one exactly 30 days old is kept.
                var dirs = System.IO.Directory.GetDirectories(StorageFolder);
                for (int i = 0; i < dirs.Length; ++i)
                {
                    DateTime folderDate;
                    string folderPath = dirs[i];
                    // Takes the text after the last backslash or slash as the folder name.
                    string folderName = System.IO.Path.GetFileName(folderPath);
                    if (DateTime.TryParse(folderName, out folderDate))
                    {
                        if ((DateTime.Now.Subtract(folderDate).Days) > StorageTime)
                        {
                            RecursiveDeleteActionLogs(dirs[i]);
                        }
                    }
                }
            }
            catch (System.IO.DirectoryNotFoundException directoryException)
            {
                // Failures are traced, not thrown, so a missing storage folder does not stop
                // StartService.
                CareSuiteTracer<ActionReportLogManager>.WriteError(directoryException, "LogStorage: ");
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteError(exception, "LogStorage: ");
            }
        }

        private void InitializeActionReportLogging()
        {
            try
            {
                // A failure for one device is traced, and the loop goes on with the next device.
                foreach (IDevice device in DeviceManager.Devices)
                {
                    try
                    {
                        CreateLogForDevice(device);
                    }
                    catch (Exception exception)
                    {
                        CareSuiteTracer<ActionReportLogManager>.WriteError(exception, "log creation for device while initializing logging");
                    }
                }
                // Attached after the existing devices are handled; each handler is detached first,
                // so running this again, for example after Enabled changes, attaches it only once.
                DeviceManager.DeviceIdentified -= OnDeviceIdentified;
                DeviceManager.DeviceIdentified += OnDeviceIdentified;
                DeviceManager.DeviceInitialized -= OnDeviceInitialized;
                DeviceManager.DeviceInitialized += OnDeviceInitialized;
                DeviceManager.DeviceRemoved -= OnDeviceRemoved;
                DeviceManager.DeviceRemoved += OnDeviceRemoved;
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteError(exception);
            }
        }

        /// <summary>
        /// Creates the identified device's log when enabled, then writes its first entry; failures
        /// are traced and also reported through ExceptionService when it is set.
        /// </summary>
        private void OnDeviceIdentified(object sender, DeviceEventArgs e)
        {
            try
            {
                lock (lockObject)
                {
                    CreateLogForDevice(e.Device);
                    IActionReportLog log = GetLog(e.Device);
                    if (log != null)
                    {
                        log.WriteEvent("Device identification succeeded.");
                    }
                }
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteError(exception, "create log for new device");

                if (ExceptionService != null)
                {
                    ExceptionService.ReportException("ActionReportLogService", exception);
                }
            }
        }

        /// <summary>
        /// Writes only to a log GetLog finds or creates; failures are traced as warnings and not
        /// reported to ExceptionService.
        /// </summary>
        private void OnDeviceInitialized(object sender, DeviceEventArgs e)
        {
            try
            {
                lock (lockObject)
                {
                    IActionReportLog log = GetLog(e.Device);
                    if (log != null)
                    {
                        log.WriteEvent("Device preparation succeeded.");
                    }
                }
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteWarning(exception, "Write information to log");
            }
        }

        private void OnDeviceManagerServiceStateChanged(object sender, ServiceStateChangedEventArgs e)
        {
            try
            {
                // Other states are ignored, and the handler stays attached until Started arrives.
                if (e.ServiceState == ServiceState.Started)
                {
                    InitializeActionReportLogging();
                    DeviceManager.ServiceStateChanged -= OnDeviceManagerServiceStateChanged;
                }
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteError(exception, "initializing action report logging");
            }
        }

        private void OnDeviceRemoved(object sender, DeviceEventArgs e)
        {
            try
            {
                lock (lockObject)
                {
                    ActionReportLog actionReportLog;

                    string actionReportLogId = ActionReportLog.GetActionReportLogId(e.Device);

                    if (!string.IsNullOrEmpty(actionReportLogId))
                    {
                        if (actionReportLogs.TryGetValue(actionReportLogId, out actionReportLog))
                        {
                            // The log gets its removed-product report before it is dropped, so a
                            // device that reconnects later gets a new log from CreateLogForDevice.
                            actionReportLog.ReportRemovedProduct(actionReportLogId);
                            actionReportLogs.Remove(actionReportLogId);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteError(exception, "remove log for removed device");

                if (ExceptionService != null)
                {
                    ExceptionService.ReportException("ActionReportLogService", exception);
                }
            }
        }

        /// <summary>
        /// Applies one changed preference; names other than the four matched ones are ignored. A
        /// preference of an unexpected type makes the as-cast null, and the resulting exception is
        /// traced and reported instead of thrown.
        /// </summary>
        private void OnPreferenceChanged(object sender, PreferenceChangedEventArgs e)
        {
            try
            {
                if ((e == null) || (e.Preference == null))
                {
                    return;
                }


                switch (e.Preference.FullName)
                {
                    case PreferenceFullNameEnabled:
                        // Setting Enabled may re-run initialization and raise EnabledChanged.
                        Enabled = (e.Preference as Preference<bool>).Value;
                        break;
                    case PreferenceFullNameUseDefaultFolder:
                        // The setter also recomputes StorageFolder from the matching location.
                        UseDefaultFolder = (e.Preference as Preference<bool>).Value;
                        break;
                    case PreferenceFullNameLogLocation:
                        // While the default folder is in use, the location keeps its DefaultValue.
                        if (UseDefaultFolder)
                        {
                            break;
                        }

                        string folderFromPreference = PreferencesManager.GetPreference<string>(PreferenceFullNameFolder).Value;
                        // Recombined with the folder preference in the same way as
                        // GetUserDefinedLogLocation.
                        StorageFolder = System.IO.Path.Combine(EnvironmentVariableExpander.Expand((e.Preference as Preference<string>).Value), folderFromPreference);
                        break;
                    case PreferenceFullNameStorageTime:
                        // Old folders are not pruned here; DeleteTooOldFiles runs only from
                        // ReadPreferences at start.
                        StorageTime = (e.Preference as Preference<int>).Value;
                        break;
                }
            }
            catch (Exception exception)
            {
                CareSuiteTracer<ActionReportLogManager>.WriteError(exception, "React to Action Report Log's preference changes");

                if (ExceptionService != null)
                {
                    ExceptionService.ReportException("ActionReportLogService", exception);
                }
            }
        }

        private void ReadPreferences()
        {
            if (PreferencesManager == null)
            {
                throw new InvalidOperationException("The ActionReportLogManager cannot be started before setting the PreferencesManager property.");
            }

            // Each call adds one subscription, which StopService removes again.
            PreferencesManager.PreferenceChanged += OnPreferenceChanged;

            Enabled = PreferencesManager.GetPreference<bool>(PreferenceFullNameEnabled).Value;

            Preference<bool> useDefaultFolderPreference = PreferencesManager.GetPreference<bool>(PreferenceFullNameUseDefaultFolder);
            // A missing UseDefaultFolder preference counts as true, so the default location is
            // used.
            UseDefaultFolder = useDefaultFolderPreference != null ? useDefaultFolderPreference.Value : true;

            if (UseDefaultFolder)
            {
                //Use default location from Preferences.xml
                StorageFolder = defaultLogLocation;
            }
            else
            {
                StorageFolder = GetUserDefinedLogLocation();
            }

            // Pruning runs only for a positive storage time; zero or less keeps every folder.
            StorageTime = PreferencesManager.GetPreference<int>(PreferenceFullNameStorageTime).Value;
            if (StorageTime > 0)
            {
                DeleteTooOldFiles();
            }
        }

        /// <summary>
        /// Depth-first: each subfolder's own subfolders are cleared first, then its
        /// *_action_report.xml files and the subfolder itself are deleted. The non-recursive
        /// Directory.Delete throws IOException for a folder still holding other files, which is
        /// traced and leaves it in place. Files directly in path are not deleted, so path itself is
        /// removed only if empty by then.
        /// </summary>
        private void RecursiveDeleteActionLogs(string path)
        {
            string[] subDirs = System.IO.Directory.GetDirectories(path);
            for (int dirCount = 0; dirCount < subDirs.Length; ++dirCount)
            {
                RecursiveDeleteActionLogs(subDirs[dirCount]);

                var matchingFiles = System.IO.Directory.GetFiles(subDirs[dirCount], "*_action_report.xml", System.IO.SearchOption.TopDirectoryOnly);
                for (int fileCount = 0; fileCount < matchingFiles.Length; ++fileCount)
                {
                    try
                    {
                        System.IO.File.Delete(matchingFiles[fileCount]);
                    }
                    catch (System.IO.IOException ioException)
                    {
                        CareSuiteTracer<ActionReportLogManager>.WriteError(ioException);
                    }
                }

                try
                {
                    System.IO.Directory.Delete(subDirs[dirCount]);
                }
                catch (System.IO.IOException ioException)
                {
                    CareSuiteTracer<ActionReportLogManager>.WriteError(ioException);
                }
            }

            try
            {
                System.IO.Directory.Delete(path);
            }
            catch (System.IO.IOException ioException)
            {
                CareSuiteTracer<ActionReportLog>.WriteError(ioException);
            }
        }
        #endregion
    }
}
