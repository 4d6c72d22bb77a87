/*
 * Event data for WritingFailed: the connection id of the device whose report could not be written
 * and the path of the failed write, both stored as passed.
 */
using System;
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    public sealed class ActionReportWritingFailedEventArgs : EventArgs
    {
        #region Constructors
        public ActionReportWritingFailedEventArgs(string connectionId, string pathOfFailed)
        {
            ConnectionId = connectionId;
            PathOfFailed = pathOfFailed;
        }
        #endregion

        #region Properties
        public string ConnectionId { get; private set; }
        public string PathOfFailed { get; private set; }
        #endregion
    }
}
