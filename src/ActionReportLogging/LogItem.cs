using System;

namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    /// <summary>
    /// Represents a log item in the <see cref="ActionReportLog" />
    /// </summary>
    public sealed class LogItem
    {
        #region fields
        /// <summary>Severity of this error message</summary>
        public enum LogItemSeverity
        {
            /// <summary>
            /// The event has no specifically defined type or severity.
            /// </summary>
            Undefined = 0,
            
            /// <summary>
            /// A critical failure has occurred.
            /// </summary>
            Critical = 1,
            
            /// <summary>The action failed</summary>
            Error = 2,
            
            /// <summary>
            /// This event is for informational purposes.
            /// </summary>
            Information = 3,
            
            /// <summary>
            /// Resumed
            /// </summary>
            Resume = 4,
            
            /// <summary>The action started</summary>
            Start = 5,
            
            /// <summary>Suspended/Stopped</summary>
            Stop = 6,
            
            /// <summary>Suspended</summary>
            Suspend = 7,
            
            /// <summary>Data transfer started</summary>
            Transfer = 8,
            
            /// <summary>
            /// The event was generated to convey additional debugging information.
            /// </summary>
            Verbose = 9,
            
            Warning = 10,
        }

        /// <summary>
        /// Read by GetTimeString, so the constructors must set DateTime before they set
        /// FirstColumn.
        /// </summary>
        private DateTime dateTime;

        #endregion

        #region constructors

        /// <summary>
        /// Constructs a new instance of LogItem
        /// </summary>
        public LogItem()
        {
        }

        /// <summary>
        /// Constructs a new instance of LogItem.
        /// </summary>
        /// <param name="actionReportLogId">The actionreportlog id this item belongs to.</param>
        /// <param name="severity">The severity of this item.</param>
        /// <param name="message">The content of this item.</param>
        public LogItem(string actionReportLogId, LogItemSeverity severity, string message)
        {
            ActionReportLogId = actionReportLogId;
            // Stamped with local time, and FirstColumn then shows it as a 24-hour time with no
            // date, for example "14:05:09".
            DateTime = DateTime.Now;
            FirstColumn = GetTimeString();
            SecondColumn = message;
            Severity = severity;
        }

        /// <summary>
        /// Constructs a new instance of LogItem.
        /// </summary>
        /// <param name="actionReportLogId">The actionreportlog id this item belongs to.</param>
        /// <param name="message">The content of this item.</param>
        public LogItem(string actionReportLogId, string message)
        {
            ActionReportLogId = actionReportLogId;
            DateTime = DateTime.Now;
            FirstColumn = GetTimeString();
            SecondColumn = message;
            Severity = LogItemSeverity.Undefined;
        }

        /// <summary>
        /// Constructs a new instance of LogItem.
        /// </summary>
        /// <param name="actionReportLogId">The actionreportlog id this item belongs to.</param>
        public LogItem(string actionReportLogId, string firstColumn, string secondColumn)
        {
            // The caller supplies the first column as it stands; DateTime is still set to now but
            // does not appear in either column.
            ActionReportLogId = actionReportLogId;
            DateTime = DateTime.Now;
            FirstColumn = firstColumn;
            SecondColumn = secondColumn;
            Severity = LogItemSeverity.Undefined;
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the date time.
        /// </summary>
        /// <value>The date time.</value>
        public DateTime DateTime
        {
            get { return dateTime; }

            set { dateTime = value; }
        }

        /// <summary>
        /// Gets or sets the first column.
        /// </summary>
        /// <value>The first column.</value>
        public string FirstColumn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="LogItem"/>
        /// is automatic item.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is automatic item; otherwise,
        /// <c>false</c> .
        /// </value>
        public bool IsAutomaticItem { get; set; }

        /// <summary>
        /// Gets or sets the second column.
        /// </summary>
        /// <value>The second column.</value>
        public string SecondColumn { get; set; }

        public LogItemSeverity Severity { get; set; }

        /// <summary>
        /// LogStorage uses this id to route the item to its proxy. The parameterless constructor
        /// leaves it null, and AddItem then throws when it looks the id up.
        /// </summary>
        internal string ActionReportLogId { get; private set; }

        #endregion

        #region methods

        private string GetTimeString()
        {
            return string.Format("{0:HH:mm:ss}", dateTime);
        }

        #endregion
    }
}
