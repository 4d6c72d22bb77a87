// Stand-in for the host application's diagnostics: the tracer and the exception service,
// both writing what they are given to trace output. Not the host itself.
using System;
using System.Diagnostics;
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.Framework.Diagnostics
{
    public static class CareSuiteTracer<T>
    {
        public static void WriteInformation(string message)
        {
            Trace.WriteLine(typeof(T).Name + ": " + message);
        }

        public static void WriteWarning(Exception exception, string message)
        {
            Trace.WriteLine(typeof(T).Name + " warning: " + message + ": " + exception);
        }

        public static void WriteError(Exception exception)
        {
            WriteError(exception, string.Empty);
        }

        public static void WriteError(Exception exception, string message)
        {
            Trace.WriteLine(typeof(T).Name + " error: " + message + ": " + exception);
        }
    }

    public class ExceptionService : ServiceBase
    {
        public void ReportException(string source, Exception exception)
        {
            Trace.WriteLine("Exception reported by " + source + ": " + exception);
        }
    }
}
