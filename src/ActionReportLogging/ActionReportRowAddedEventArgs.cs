/*
 * Carries a newly added log row to LogEntryAdded subscribers, together with whether the view
 * should scroll to that row; the one-argument constructor sets scrolling to true.
 */
using Nokia.CareSuite.Framework.Service;
using System;
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    public sealed class ActionReportRowAddedEventArgs : EventArgs
    {
        #region Constructors
        public ActionReportRowAddedEventArgs(LogItem logItem) :
            this(logItem, true)
        {
        }

        public ActionReportRowAddedEventArgs(LogItem logItem, bool scrollToItem)
        {
            LogItem = logItem;
            ScrollToItem = scrollToItem;
        }
        #endregion

        #region Properties
        public LogItem LogItem { get; private set; }
        public bool ScrollToItem { get; private set; }
        #endregion
    }
}
