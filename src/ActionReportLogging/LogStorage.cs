using System.Collections.Generic;
using System;

namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    internal sealed class LogStorage
    {
        #region Fields

        /// <summary>
        /// One proxy per report id; a later CreateOrReadFile for the same id reuses the existing
        /// proxy.
        /// </summary>
        private readonly Dictionary<string, LogFileProxy> logFileProxies;

        private ActionReportLogManager actionReportLogManager;
        
        private string baseLogDirectory = null;

        #endregion

        #region Constructors

        internal LogStorage()
        {
            logFileProxies = new Dictionary<string, LogFileProxy>();
        }

        #endregion

        #region Properties

        public ActionReportLogManager ActionReportLogManager
        {
            set { actionReportLogManager = value; }
        }

        public bool IsExit { get; set; }
        #endregion

        #region Internal Methods

        internal void AddItem(LogItem item)
        {
            LogFileProxy logFile;
            
            if (logFileProxies.TryGetValue(item.ActionReportLogId, out logFile))
            {
                logFile.AddRow(item);
            }
        }

        internal void CleanItems(string actionReportLogId)
        {
            if (string.IsNullOrEmpty(actionReportLogId))
            {
                return;
            }

            if (logFileProxies.ContainsKey(actionReportLogId))
            {
                logFileProxies.Remove(actionReportLogId);
            }
        }

        /// <summary>
        /// Creates or read a log file proxy instance based on the actionReporLogId property.
        /// </summary>
        /// <param name="actionReportLogId">The action report log id which is the filename used to create a proxy for.</param>
        /// <param name="header"> 
        /// The Header information used as the first row in a log file.
        /// Used only when filewriting is successfull.
        /// </param>
        /// <returns>A proxy instance which has a valid log file.</returns>
        internal LogFileProxy CreateOrReadFile(string actionReportLogId, HeaderInfo header, bool sameDevice)
        {
            // The time is taken once, before the lookup, so a new proxy and its file share one
            // timestamp.
            DateTime now = DateTime.Now;

            // Only to be done if the report log creation was success
            LogFileProxy proxy = null;

            // While writing is disabled, no proxy is created and null is returned, and later
            // AddItem calls for that id are dropped.
            if (WritingIsEnabled)
            {
                if (logFileProxies.TryGetValue(actionReportLogId, out proxy))
                {
                    // A proxy whose last write failed is replaced by a fresh one for the same id.
                    if (proxy.IsFileWritingFailed)
                    {
                        logFileProxies.Remove(actionReportLogId);

                        proxy = new LogFileProxy(actionReportLogId, header);
                        proxy.BaseLogDirectory = BaseLogDirectory;

                        logFileProxies.Add(actionReportLogId, proxy);
                    }
                    else if (!sameDevice)
                    {
                        // For a different device on a known id, only the header is swapped; the
                        // rows already held stay in the proxy.
                        proxy.HeaderInfo = header;
                    }
                }
                else
                {
                    proxy = new LogFileProxy(actionReportLogId, header);
                    proxy.BaseLogDirectory = BaseLogDirectory;
                    logFileProxies.Add(actionReportLogId, proxy);
                }

                // We do not want to change the the creation time if we are reading! This is only done when we are creating for the first time, see FindType parameter usage.
                proxy.CreateOrReadLogFile(now, FindType.FindToRead, actionReportLogId, sameDevice);
            }

            return proxy;
        }

        internal void PrepareExit()
        {
            string triedFilePath;
            
            foreach (LogFileProxy proxy in logFileProxies.Values)
            {
                // Every held proxy is written as an exit write with its own header; individual
                // results are ignored.
                WriteFile(proxy.ActionReportLogId, proxy.HeaderInfo, false, false, out triedFilePath, true);
            }
        }

        internal void SetActivationStatus(bool logIsActivated)
        {
            WritingIsEnabled = logIsActivated;

            // Existing proxies follow the new state, and proxies created later copy it from this
            // storage.
            foreach (var proxy in logFileProxies.Values)
            {
                proxy.WritingIsEnabled = WritingIsEnabled;
            }
        }

        internal void SetPath(string path)
        {
            BaseLogDirectory = path;

            foreach (var proxy in logFileProxies.Values)
            {
                proxy.BaseLogDirectory = BaseLogDirectory;
            }
        }

        internal void SetStorageTime(uint storageTime)
        {
            StorageTime = storageTime;
        }
        
        /// <summary>
        /// Writes the content of the log file with the given id.
        /// </summary>
        /// <param name="actionReportLogId">The id of the logfile to create and write the content to.</param>
        /// <param name="header">The header to be used as the first row in the logfile to be written.</param>
        /// <param name="isRetrial">Whether to check for the retrial or not.</param>
        /// <param name="triedFilePath">out changes to point towards the file path that cause the exception.</param>
        /// <param name="isExit">Flag to indicate that the application is exiting.</param>
        /// <returns>Wheter the file wrinting/storaging was success</returns>
        internal bool WriteFile(string actionReportLogId, HeaderInfo header, bool isRetrial, bool cancel, out string triedFilePath, bool isExit)
        {
            triedFilePath = null;

            // With writing disabled this reports success, so callers such as ReportRemovedProduct
            // go on as if the file had been written.
            if (WritingIsEnabled)
            {
                bool isOk = false;
                LogFileProxy proxy;
                if (logFileProxies.TryGetValue(actionReportLogId, out proxy))
                {
                    isOk = proxy.WriteLogFile(actionReportLogId, out triedFilePath);

                    proxy.IsFileWritingTried = true;

                    // On failure the log for this id, if the manager still holds it, is told. The
                    // IsExit value set here is passed on to the next removal write.
                    if (!isOk)
                    {
                        IsExit = isExit;
                        ActionReportLog actionReportLog = actionReportLogManager.GetLogByLogId(actionReportLogId);
                        if (actionReportLog != null)
                        {
                            actionReportLog.InformFailure(actionReportLogId, header, triedFilePath, string.Empty, isExit);
                        }

                        proxy.IsFileWritingFailed = true;
                    }
                    else
                    {
                        proxy.IsFileWritingFailed = false;
                    }
                }

                // An id with no proxy returns false without raising WritingFailed.
                return isOk;
            }

            return true;
        }
        #endregion

        internal string BaseLogDirectory
        {
            get
            {
                return baseLogDirectory;
            }
            set
            {
                // A non-empty path always ends up ending with a single trailing backslash, for
                // example "C:\logs" becomes "C:\logs\"; null and "" are kept as they are.
                if (string.IsNullOrEmpty(value) || value.EndsWith("\\"))
                {
                    baseLogDirectory = value;
                }
                else
                {
                    baseLogDirectory = value + "\\";
                }
            }
        }

        private ulong StorageTime { get; set; }

        private bool WritingIsEnabled { get; set; }
    }
}
