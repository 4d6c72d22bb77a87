/*
 * Holds a fixed pair of column texts that ActionReportLog.WriteEvent turns into full rows under
 * its own id.
 */
namespace Nokia.CareSuite.ServiceToolFramework.ActionReportLogging
{
    public class LogItemSimple
    {
        public LogItemSimple(string firstColumn, string secondColumn)
        {
            FirstColumn = firstColumn;
            SecondColumn = secondColumn;
        }

        public string FirstColumn { get; private set; }
        public string SecondColumn { get; private set; }
    }
}
