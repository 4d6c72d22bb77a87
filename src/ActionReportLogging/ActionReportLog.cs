/*
 * Adds log rows for a device to a shared LogStorage and raises events so views can show, scroll
 * to, refresh or clear them. Rows are added under the id given at construction. LogStorage keeps a
 * row only while it holds a file proxy under that id. SetDevice builds or reuses a header for the
 * device, derives a log id from the IMEI, MEID and ESN, and asks the storage for the proxy that
 * backs LogItems and the RefreshLogView snapshot. Headers are kept in a static list shared by all
 * instances, so reconnecting a device with unchanged firmware reuses its saved header. LogStorage
 * reports failed file writes back through InformFailure, which raises WritingFailed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.ServiceToolFramework.Properties;

namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    internal sealed class ActionReportLog : IActionReportLog, IComparable<HeaderInfo>
    {
        #region Fields

        /// <summary>
        /// Serializes RefreshLogView subscribe and unsubscribe, together with the snapshot sent to
        /// a new subscriber, so they do not interleave.
        /// </summary>
        private readonly object eventLock = new object();

        private readonly LogStorage logStorage;
        /// <summary>
        /// Set only by SetDevice. While it is null, LogItems is empty and new RefreshLogView
        /// subscribers get no snapshot.
        /// </summary>
        private LogFileProxy proxy;

        /// <summary>
        /// SetDevice fills this one object in place and stores the same reference in the shared
        /// list, so a later SetDevice edit also changes that stored entry.
        /// </summary>
        private readonly HeaderInfo headerInfo = new HeaderInfo();
        /// <summary>
        /// Static and shared by every log. It holds at most one header per serial number because
        /// StoreHeaderInfo removes matches before adding.
        /// </summary>
        private static readonly List<HeaderInfo> HeaderInfos = new List<HeaderInfo>();
        #endregion

        #region Constructors
        
        /// <summary>
        /// Id becomes the log id of every row this instance writes.
        /// </summary>
        public ActionReportLog(LogStorage logStorage, string id)
        {
            this.logStorage = logStorage;
            Id = id;
        }

        #endregion

        #region Events
        public event EventHandler<ActionReportRowAddedEventArgs> LogEntryAdded;

        public event EventHandler<ActionReportWritingFailedEventArgs> WritingFailed;

        private event EventHandler<ActionReportViewRefreshedEventArgs> RefreshLogViewEvent;

        /// <summary>
        /// Custom accessors let a handler added after SetDevice receive the current rows at once.
        /// </summary>
        public event EventHandler<ActionReportViewRefreshedEventArgs> RefreshLogView
        {
            add
            {
                lock (eventLock)
                {
                    RefreshLogViewEvent += value;

                    if (proxy != null)
                    {
                        List<LogItem> logItemList = new List<LogItem>(proxy.GetRows());

                        // This fires every attached handler, not just the new one, with a
                        // read-only copy of the proxy's rows made just above.
                        RefreshLogViewEvent(this, new ActionReportViewRefreshedEventArgs(logItemList.AsReadOnly()));
                    }
                }
            }
            
            remove
            {
                lock (eventLock)
                {
                    RefreshLogViewEvent -= value;
                }
            }
        }
        
        public event EventHandler ClearAllItems;

        #endregion

        #region Properties

        /// <summary>
        /// Wraps the proxy's rows read-only on each get, or returns an empty collection while no
        /// device has been set.
        /// </summary>
        public ReadOnlyCollection<LogItem> LogItems
        {
            get
            {
                if (proxy == null)
                {
                    return new List<LogItem>().AsReadOnly();
                }

                return proxy.GetRows().AsReadOnly();
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// The first column gets the current time as HH:mm:ss. The event args are built without the
        /// scroll flag that the other overloads pass.
        /// </summary>
        public void WriteEvent(string message)
        {
            LogItem logItem = new LogItem(Id, message);
            logStorage.AddItem(logItem);
            if (LogEntryAdded != null)
            {
                LogEntryAdded(this, new ActionReportRowAddedEventArgs(logItem));
            }
        }

        /// <summary>
        /// A single row always asks the view to scroll to it.
        /// </summary>
        public void WriteEvent(LogItemSimple logItem)
        {
            LogItem item = new LogItem(Id, logItem.FirstColumn, logItem.SecondColumn);
            WriteEvent(item, true);
        }

        /// <summary>
        /// Converts LogItemSimple to LogItem and limits the number of Refreshes
        /// </summary>
        /// <param name="list"></param>
        public void WriteEvent(IList<LogItemSimple> list)
        {
            // Every row except the last is added without scrolling; only the last asks the view to
            // scroll, which limits refreshes to one. An empty list adds nothing.
            if (list.Count == 0)
            {
                return;
            }

            for (int loop = 0; loop < list.Count - 1; loop++)
            {
                LogItem item = new LogItem(Id, list[loop].FirstColumn, list[loop].SecondColumn);
                WriteEvent(item, false);
            }

            LogItemSimple logItem = list[list.Count - 1];
            LogItem lastItem = new LogItem(Id, logItem.FirstColumn, logItem.SecondColumn);
            WriteEvent(lastItem, true);
        }
        #endregion

        #region Internal methods

        private string Id { get; set; }

        /// <summary>
        /// Add proper line into report name extension
        /// </summary>
        internal static string GetActionReportLogId(IDevice device)
        {
            // A null device or null Information gives an empty id.
            if (device == null || device.Information == null)
            {
                return string.Empty;
            }

            // Each present identifier becomes a prefixed part with '?' replaced by '_'. An
            // identifier equal to "unknown" in any letter case is dropped. Example: IMEI "35?12",
            // MEID null and ESN "Unknown" give "_imei35_12".
            string imei = string.Empty,
                    meid = string.Empty,
                    esn = string.Empty;

            if (!string.IsNullOrEmpty(device.Information.IMEI))
            {
                imei = device.Information.IMEI.Replace('?', '_');

                if (device.Information.IMEI.ToLowerInvariant().Equals("unknown"))
                {
                    imei = string.Empty;
                }
                else
                {
                    imei = "_imei" + imei;
                }
            }
            if (!string.IsNullOrEmpty(device.Information.MEID))
            {
                meid = device.Information.MEID.Replace('?', '_');
                if (device.Information.MEID.ToLowerInvariant().Equals("unknown"))
                {
                    meid = string.Empty;
                }
                else
                {
                    meid = "_meid" + meid;
                }
            }
            if (!string.IsNullOrEmpty(device.Information.ESN))
            {
                esn = device.Information.ESN.Replace('?', '_');
                // Applies the same unknown check and prefix as for IMEI and MEID, in a helper.
                esn = GetEsnWhenItIsNotNullOrEmpty(device, esn);
            }

            return imei + meid + esn;
        }

        /// <summary>
        /// Sends <see cref="ClearAllItems" /> event
        /// </summary>
        internal void ClearItems()
        {
            // Raised with null event args.
            if (ClearAllItems != null)
            {
                ClearAllItems(this, null);
            }
        }

        /// <summary>
        /// Invokes <see cref="WritingFailed" /> event
        /// </summary>
        /// <param name="strConnectionId">Connection id</param>
        /// <param name="strFilePath">File path</param>
        internal void InformFailure(string strConnectionId, HeaderInfo header, string strFilePath, string strMessage, bool exit)
        {
            // LogStorage.WriteFile calls this when writing the file under this log's id fails.
            ActionReportWritingFailedEventArgs args = new ActionReportWritingFailedEventArgs(strConnectionId, strFilePath);
            if (WritingFailed != null)
            {
                WritingFailed(this, args);
            }
        }

        /// <summary>
        /// Re-write report file
        /// </summary>
        internal void ReportRemovedProduct(string actionReportLogId)
        {
            string triedFilePath;
            // Writes as neither a retry nor a cancel and passes the storage's IsExit, which the
            // last failed write set. With writing disabled in the storage, the result is true.
            bool fileWritingIsOk = logStorage.WriteFile(actionReportLogId, headerInfo, false, false, out triedFilePath, logStorage.IsExit);

            // On failure the view keeps its rows. WritingFailed has already been raised through
            // InformFailure.
            if (!fileWritingIsOk)
            {
                return;
            }

            if (ClearAllItems != null)
            {
                ClearAllItems(this, null);
            }
        }

        /// <summary>
        /// Set current device information
        /// </summary>
        /// <param name="device">device info.</param>
        internal void SetDevice(IDevice device)
        {
            try
            {
                // A null device leaves the header and proxy unchanged.
                if (device == null)
                {
                    return;
                }

                // A null result means no saved header exists for this serial, or the firmware
                // changed.
                HeaderInfo savedHeaderInfo = CheckIsNewHeaderInfoNeeded(device.Information.SerialNumber, device.Information.SoftwareVersion);

                if (savedHeaderInfo == null)
                {
                    // Fills this log's own header. For example, model "A" and type "B" give "A
                    // (B)".
                    headerInfo.ModelName = device.Information.ModelName + " (" + device.Information.TypeDesignator + ")";
                    headerInfo.SerialNumber = device.Information.SerialNumber;
                    // PSN is left empty for an OmsiOdmConnection, so HeaderInfo reports it as N/A.
                    headerInfo.PSN = device.Connection is OmsiOdmConnection ? "" : device.Information.PSN;
                    headerInfo.FirmwareVersion = device.Information.SoftwareVersion;

                    StoreHeaderInfo(headerInfo);

                    string actionReportLogId = GetActionReportLogId(device);

                    // Passing false marks this as a different device, so an existing proxy under
                    // the id takes the new header.
                    proxy = logStorage.CreateOrReadFile(actionReportLogId, headerInfo, false);
                    return;
                }

                string savedActionReportLogId = GetActionReportLogId(device);
                // Passing true keeps the header an existing healthy proxy already has. The saved
                // header is used only when storage must create a new proxy.
                proxy = logStorage.CreateOrReadFile(savedActionReportLogId, savedHeaderInfo, true);
            }
            catch (Exception ex)
            {
                // Any failure, including a null Information, is rethrown with the original as the
                // inner exception.
                throw new DeviceConsumptionException(Resources.ActionReportLog_DeviceConsumptionException, ex);
            }
        }
        #endregion

        #region Private Methods
        private static HeaderInfo CheckIsNewHeaderInfoNeeded(string serialnumber, string softwareVersion)
        {
            if (HeaderInfos.Count == 0)
            {
                return null;
            }
            
            foreach (HeaderInfo headerInfo in HeaderInfos)
            {
                // The first entry with a matching serial decides. The stored firmware is read
                // through HeaderInfo, which returns N/A for empty, so an empty device version
                // never matches.
                if (headerInfo.SerialNumber.Equals(serialnumber))
                {
                    return headerInfo.FirmwareVersion != softwareVersion ? null : headerInfo;
                }
            }
            return null;
        }

        private static string GetEsnWhenItIsNotNullOrEmpty(IDevice device, string esn)
        {
            if (device.Information.ESN.ToLowerInvariant().Equals("unknown"))
            {
                esn = string.Empty;
            }
            else
            {
                esn = "_esn" + esn;
            }

            return esn;
        }

        private static void StoreHeaderInfo(HeaderInfo hi)
        {
            // Replaces any entry with the same serial, so the list keeps one header per serial,
            // with the newest last.
            HeaderInfos.RemoveAll(hInfo => hInfo.SerialNumber == hi.SerialNumber);
            HeaderInfos.Add(hi);
        }

        private void WriteEvent(LogItem item, bool scrollToItem)
        {
            // If storage holds no proxy under the row's id it drops the row, but the event is
            // still raised.
            logStorage.AddItem(item);
            if (LogEntryAdded != null)
            {
                LogEntryAdded(this, new ActionReportRowAddedEventArgs(item, scrollToItem));
            }
        }

        public int CompareTo(HeaderInfo other)
        {
            return 0;
        }
        #endregion
    }
}
