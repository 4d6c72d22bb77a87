/*
 * Builds a service-tool loader for tests. The constructor loads the shipped Preferences.xml from
 * the output folder and points its CommonLogsLocation default at a per-host temporary folder. It
 * then adds each given preference section as a separate document and hands the whole list to the
 * loader as its default preferences. Start runs the loader's three steps in order, after which
 * Service, Preference and Devices reach into the running core. Dispose tears the core down and
 * then deletes the logs folder, even if that teardown throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.Framework.Preferences;
using Nokia.CareSuite.ServiceToolFramework;
using Xunit;

// ActionReportLog keeps header infos in a static list and the signed-in user is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceToolFramework.Tests
{
    /// <summary>
    /// Does the host's part for a test: the loader with the shipped Preferences.xml, its logs in a
    /// temporary folder, and any further preference sections given.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Shared by every host; Interlocked.Increment gives each new device a distinct serial
        /// number (SN1, SN2, …), even across threads.
        /// </summary>
        private static int serialNumber;

        /// <summary>
        /// The folder name is "stf-" plus a 32-hex-digit GUID under the system temp path, so no two
        /// hosts share logs.
        /// </summary>
        internal Host(params string[] sections)
            : this(Path.Combine(Path.GetTempPath(), "stf-" + Guid.NewGuid().ToString("N")), sections)
        {
        }

        internal Host(string logsFolder, string[] sections)
        {
            LogsFolder = logsFolder;
            XmlDocument shipped = new XmlDocument();
            // The shipped file must hold a Preference whose Key is CommonLogsLocation; if it
            // doesn't, the null node makes SetAttribute throw.
            shipped.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Preferences.xml"));
            ((XmlElement)shipped.SelectSingleNode("//Preference[@Key='CommonLogsLocation']")).SetAttribute("DefaultValue", logsFolder);
            List<XmlDocument> documents = new List<XmlDocument> { shipped };
            foreach (string section in sections)
            {
                XmlDocument document = new XmlDocument();
                // The Preferences root lets a caller pass one or several bare Section elements;
                // malformed XML throws here, before the loader sees it.
                document.LoadXml("<Preferences>" + section + "</Preferences>");
                documents.Add(document);
            }

            Loader.DefaultPreferences = documents.AsReadOnly();
        }

        internal string LogsFolder { get; private set; }

        internal ServiceToolApplicationCoreLoader Loader { get; } = new ServiceToolApplicationCoreLoader();

        internal DeviceManager Devices => (DeviceManager)Service<IDeviceManager>();

        /// <summary>
        /// Uses the local date in the same yyyy-MM-dd form that ReportFile expects for the day
        /// folder.
        /// </summary>
        internal static string Today => DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// Example: Section("ActionReportLog", "Enabled", "bool", "maybe") yields one Section
        /// holding one Preference with that key, type and default.
        /// </summary>
        internal static string Section(string name, string key, string type, string value) =>
            "<Section Name='" + name + "'><Preference Key='" + key + "' Type='" + type + "' DefaultValue='" + value + "'/></Section>";

        internal static Device NewDevice(string imei = "350000000000001", string psn = "0512345", DeviceConnection connection = null) => new Device
        {
            Connection = connection ?? new DeviceConnection { Id = "USB1" },
            Information = new DeviceInformation
            {
                ModelName = "Phone",
                TypeDesignator = "T-1",
                SerialNumber = "SN" + Interlocked.Increment(ref serialNumber),
                IMEI = imei,
                PSN = psn,
                SoftwareVersion = "1.0"
            }
        };

        /// <summary>
        /// The order is required: services need an initialized core, and StartDeviceManager throws
        /// if StartServices hasn't run.
        /// </summary>
        internal Host Start()
        {
            Loader.InitializeApplicationCore();
            Loader.StartServices();
            Loader.StartDeviceManager();
            return this;
        }

        internal T Service<T>() where T : class => Loader.ApplicationCore.ServiceManager.GetService<T>();

        internal Preference<T> Preference<T>(string fullName) => Service<ApplicationPreferencesManager>().GetPreference<T>(fullName);

        /// <summary>
        /// Example: ReportFile("42") gives LogsFolder/ActionReport/&lt;today&gt;/Phone
        /// (T-1)/42_action_report.xml, where "Phone (T-1)" matches the ModelName and TypeDesignator
        /// that NewDevice sets.
        /// </summary>
        internal string ReportFile(string id, string day = null) =>
            Path.Combine(LogsFolder, "ActionReport", day ?? Today, "Phone (T-1)", id + "_action_report.xml");

        /// <summary>
        /// Points the logs location at a file, so that writing a report fails.
        /// </summary>
        internal string BlockLogsLocation()
        {
            Directory.CreateDirectory(LogsFolder);
            string blocker = Path.Combine(LogsFolder, "blocker");
            File.WriteAllText(blocker, string.Empty);
            // Both preferences are read through the service manager, so the core must be
            // initialized first.
            Preference<bool>("CommonLogs/UseDefaultFolder").Value = false;
            Preference<string>("CommonLogs/CommonLogsLocation").Value = blocker;
            return blocker;
        }

        public void Dispose()
        {
            try
            {
                // The null-conditional lets a host whose core was never initialized still be
                // disposed.
                Loader.ApplicationCore?.Dispose();
            }
            finally
            {
                // Recursive delete also removes any blocker file that BlockLogsLocation left
                // behind.
                if (Directory.Exists(LogsFolder))
                {
                    Directory.Delete(LogsFolder, true);
                }
            }
        }
    }
}
