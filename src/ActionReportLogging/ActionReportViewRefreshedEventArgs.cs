/*
 * Carries the full read-only set of log rows, stored as passed, from which RefreshLogView
 * subscribers redraw a report view.
 */
using System;
using System.Collections.ObjectModel;
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    public sealed class ActionReportViewRefreshedEventArgs : EventArgs
    {
        #region Constructors
        public ActionReportViewRefreshedEventArgs(ReadOnlyCollection<LogItem> items)
        {
            LogItems = items;
        }
        #endregion

        #region Properties
        public ReadOnlyCollection<LogItem> LogItems { get; private set; }
        #endregion
    }
}
