/*
 * Lets callers cancel or retry pending report writing for one log, named by its action report log
 * id.
 */
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    public interface IActionReportLogManager
    {
        #region Methods
        void CancelWriting(string actionReportLogId);
        void RetryWriting(string actionReportLogId);
        #endregion
    }
} 
