/*
 * Runs one action-report session from the command line. It loads the core with Preferences.xml,
 * connects a device built from the first five arguments and writes each further argument as a
 * report line. It then prints the log's rows, removes the device and prints the newest report file
 * under the configured log folder. It returns 0 after printing, 1 when no log is kept and 2 on
 * wrong usage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.Framework.Preferences;
using Nokia.CareSuite.ServiceToolFramework;
using Nokia.CareSuite.ServiceToolFramework.ActionReportLogging;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the core with the shipped preferences, connects one stand-in
    /// device, writes lines to its action report, removes it and shows the report file written.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Five device fields plus at least one report line are needed, so six arguments is the
            // minimum.
            if (args.Length < 6)
            {
                Console.WriteLine("usage: Example.exe <model name> <type designator> <serial number> <IMEI> <software version> <line>...");
                return 2;
            }

            XmlDocument preferences = new XmlDocument();
            preferences.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Preferences.xml"));

            ServiceToolApplicationCoreLoader loader = new ServiceToolApplicationCoreLoader();
            loader.DefaultPreferences = new List<XmlDocument> { preferences }.AsReadOnly();
            loader.InitializeApplicationCore();
            loader.StartServices();
            loader.StartDeviceManager();
            loader.StartFiReManager("Example");
            Console.WriteLine("Load status: " + loader.ApplicationCoreLoadingStatus);

            // The cast is needed because ConnectDevice and RemoveDevice exist on the DeviceManager
            // class, not on IDeviceManager; any other registered implementation would throw
            // InvalidCastException here.
            DeviceManager deviceManager = (DeviceManager)loader.ApplicationCore.ServiceManager.GetService<IDeviceManager>();
            ActionReportLogManager actionReportLogManager = loader.ApplicationCore.ServiceManager.GetService<ActionReportLogManager>();
            Device device = new Device
            {
                Connection = new DeviceConnection { Id = "USB1" },
                Information = new DeviceInformation { ModelName = args[0], TypeDesignator = args[1], SerialNumber = args[2], IMEI = args[3], SoftwareVersion = args[4] }
            };
            deviceManager.ConnectDevice(device);

            IActionReportLog log = actionReportLogManager.GetLog(device);
            if (log == null)
            {
                Console.WriteLine("No action report is kept for a phone without an IMEI.");
                deviceManager.RemoveDevice(device);
                loader.ApplicationCore.Dispose();
                return 1;
            }

            // Arguments after the software version are the report lines: for "M T S I V a b" the
            // events "a" and "b" are written.
            foreach (string line in args.Skip(5))
            {
                log.WriteEvent(line);
            }

            // The rows also hold the header written when the device connected, so the printed list
            // starts before the given lines.
            foreach (LogItem item in log.LogItems)
            {
                Console.WriteLine(item.FirstColumn + "\t" + item.SecondColumn);
            }

            // Removing the device is what writes the report file, so the search below must come
            // after this call.
            deviceManager.RemoveDevice(device);

            ApplicationPreferencesManager preferencesManager = loader.ApplicationCore.ServiceManager.GetService<ApplicationPreferencesManager>();
            string logFolder = Path.Combine(
                EnvironmentVariableExpander.Expand(preferencesManager.GetPreference<string>("CommonLogs/CommonLogsLocation").Value),
                preferencesManager.GetPreference<string>("ActionReportLog/Folder").Value);
            // Searches every subfolder and takes the most recently written report; Last throws
            // InvalidOperationException when no report file exists.
            string reportFile = new DirectoryInfo(logFolder).GetFiles("*_action_report.xml", SearchOption.AllDirectories)
                .OrderBy(file => file.LastWriteTimeUtc).Last().FullName;
            Console.WriteLine("Report written to " + reportFile);
            Console.WriteLine(File.ReadAllText(reportFile));

            loader.ApplicationCore.Dispose();
            return 0;
        }
    }
}
