using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    /// <summary>
    /// The automatic rows LogFileProxy adds to or removes from a report: the header of a new, an
    /// existing or an empty report file on connection, and the separator on disconnection.
    /// </summary>
    internal enum AutoInsertionType
    {
        NewOnConnection,
        ExistingOnConnection,
        ExistingOnDisconnection,
        EmptyOnConnection
    }

    /// <summary>
    /// Purposes a log lookup can serve; a write lookup may be limited to today's log or may also
    /// accept an older one.
    /// </summary>
    internal enum FindType
    {
        FindToRead,
        FindToWriteToday,
		FindToWriteTodayOrPast
    }

    /// <summary>
    /// Per-device action report log that raises events as rows are added, the view is refreshed,
    /// writing fails or all items are cleared.
    /// </summary>
    public interface IActionReportLog
    {
        #region Events
        event EventHandler<ActionReportRowAddedEventArgs> LogEntryAdded;
        event EventHandler<ActionReportViewRefreshedEventArgs> RefreshLogView;
        event EventHandler<ActionReportWritingFailedEventArgs> WritingFailed;
        event EventHandler ClearAllItems;
        #endregion

        #region Properties
        ReadOnlyCollection<LogItem> LogItems { get; }
        #endregion

        #region Methods
        void WriteEvent(string message);
        void WriteEvent(LogItemSimple logItem);
        void WriteEvent(IList<LogItemSimple> list);
        #endregion
    }
}
