/*
 * Checks the action report log manager end to end through Host, which starts the service-tool core
 * with preference sections a test may override. Each test connects and removes devices through the
 * device manager, then inspects log rows, raised events and the XML report files under the host's
 * logs folder. The tests cover the header written on connect, row order, report naming by device
 * ids, write failures with retry and cancel, and shutdown order. They also cover the Enabled
 * switch, the logs location and the deletion of old dated folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nokia.CareSuite.Connectivity;
using Nokia.CareSuite.Framework.Service;
using Nokia.CareSuite.ServiceToolFramework;
using Nokia.CareSuite.ServiceToolFramework.ActionReportLogging;
using Nokia.CareSuite.ServiceToolFramework.FeatureConfiguration;
using Nokia.CareSuite.ServiceToolFramework.UserCredentialManagement;
using Xunit;

namespace ServiceToolFramework.Tests
{
    public sealed class ActionReportTests
    {
        /// <summary>
        /// Joins both columns with "|", so a header row reads "Model Name|Phone (T-1)" and an empty
        /// separator row reads "|".
        /// </summary>
        private static string[] Rows(IActionReportLog log) =>
            log.LogItems.Select(item => item.FirstColumn + "|" + item.SecondColumn).ToArray();

        private static string[] SecondColumns(IActionReportLog log) =>
            log.LogItems.Select(item => item.SecondColumn).ToArray();

        [Fact]
        public void ConnectedDeviceGetsHeaderRowsAndItsTwoLines()
        {
            using (Host host = new Host().Start())
            {
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);

                string[] rows = Rows(host.Service<ActionReportLogManager>().GetLog(device));

                // The first four rows are the header: model name with type designator in brackets,
                // serial number, product code and software version.
                Assert.Equal(new[] { "Model Name|Phone (T-1)", "Serial Number|" + device.Information.SerialNumber, "Product code|0512345", "SW Version|1.0" }, rows.Take(4));
                // Only the date and the following space are compared, so the time of day in the
                // Date row does not matter.
                Assert.StartsWith("Date|" + Host.Today + " ", rows[4]);
                Assert.Equal("|", rows[5]);
                // Rows 6 and 7 come from connecting, which raises identified and then initialized;
                // only their second column is fixed, so only the ending is checked.
                Assert.EndsWith("|Device identification succeeded.", rows[6]);
                Assert.EndsWith("|Device preparation succeeded.", rows[7]);
                // Eight rows in all proves that connecting writes nothing beyond the header, the
                // separator and these two events.
                Assert.Equal(8, rows.Length);
            }
        }

        [Fact]
        public void HeaderLeavesOutAMissingProductCodeAndNamesADeadProduct()
        {
            using (Host host = new Host().Start())
            {
                // The Product code row is left out in three cases: an empty PSN, an OMSI ODM
                // connection even with the usual PSN, and a serial number of "deadproduct" with an
                // empty PSN.
                Device noProductCode = Host.NewDevice(psn: string.Empty);
                Device odm = Host.NewDevice(imei: "350000000000002", connection: new OmsiOdmConnection { Id = "USB2" });
                Device dead = Host.NewDevice(imei: "350000000000003", psn: string.Empty);
                dead.Information.SerialNumber = "deadproduct";
                ActionReportLogManager manager = host.Service<ActionReportLogManager>();

                foreach (Device device in new[] { noProductCode, odm, dead })
                {
                    host.Devices.ConnectDevice(device);
                    Assert.DoesNotContain(manager.GetLog(device).LogItems, item => item.FirstColumn == "Product code");
                    // With the Product code row gone, SW Version moves up from index 3 to index 2.
                    Assert.Equal("SW Version", manager.GetLog(device).LogItems[2].FirstColumn);
                }

                // For the dead product, the second row shows this text in place of the serial
                // number.
                Assert.Equal("Dead Product Information(IMEI)", manager.GetLog(dead).LogItems[1].SecondColumn);
            }
        }

        [Fact]
        public void WriteEventsRaiseLogEntryAddedAndANewViewGetsTheRows()
        {
            using (Host host = new Host().Start())
            {
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);
                IActionReportLog log = host.Service<ActionReportLogManager>().GetLog(device);
                List<ActionReportRowAddedEventArgs> added = new List<ActionReportRowAddedEventArgs>();
                log.LogEntryAdded += (sender, e) => added.Add(e);

                log.WriteEvent("text");
                log.WriteEvent(new LogItemSimple("first", "second"));
                // The three WriteEvent forms are a plain string, one item and a list, and the last
                // form adds all three items in order.
                log.WriteEvent(new List<LogItemSimple> { new LogItemSimple("a", "1"), new LogItemSimple("b", "2"), new LogItemSimple("c", "3") });
                ActionReportViewRefreshedEventArgs refreshed = null;
                // The handler is attached only after all writes, and no event follows it, so a
                // non-null refreshed shows that attaching it hands over the current rows at once.
                log.RefreshLogView += (sender, e) => refreshed = e;

                Assert.Equal(new[] { "text", "second", "1", "2", "3" }, added.Select(e => e.LogItem.SecondColumn));
                // Single writes ask the view to scroll to their row, while a list asks only for
                // its last item: true for "3" and false for "1" and "2".
                Assert.Equal(new[] { true, true, false, false, true }, added.Select(e => e.ScrollToItem));
                // Skip(9) passes the eight rows from connecting and the "text" row, whose first
                // column is not fixed.
                Assert.Equal(new[] { "first|second", "a|1", "b|2", "c|3" }, Rows(log).Skip(9));
                Assert.Equal(log.LogItems, refreshed.LogItems);
            }
        }

        [Fact]
        public void ARowOlderThanTheLastOneGoesBeforeIt()
        {
            using (Host host = new Host().Start())
            {
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);
                IActionReportLog log = host.Service<ActionReportLogManager>().GetLog(device);
                log.WriteEvent("later");
                // Moves the "later" row an hour into the future, so the next row written carries
                // an earlier time than the last one.
                log.LogItems.Last().DateTime = DateTime.Now.AddHours(1);

                log.WriteEvent("older");

                // "older" goes in ahead of "later" instead of being appended, so rows stay in time
                // order.
                Assert.Equal(new[] { "Device preparation succeeded.", "older", "later" }, SecondColumns(log).Skip(7));
            }
        }

        [Fact]
        public void RemovalWritesTheReportUnderTheIdFromImeiMeidAndEsn()
        {
            using (Host host = new Host().Start())
            {
                Device device = Host.NewDevice(imei: "35?1");
                device.Information.MEID = "UNKNOWN";
                device.Information.ESN = "E?";
                host.Devices.ConnectDevice(device);
                IActionReportLog log = host.Service<ActionReportLogManager>().GetLog(device);
                log.WriteEvent("flashed");
                bool cleared = false;
                log.ClearAllItems += (sender, e) => cleared = true;

                host.Devices.RemoveDevice(device);

                // The id joins "_imei" and the IMEI with "?" turned to "_", leaves out the MEID
                // "UNKNOWN", and adds "_esn" and the ESN the same way: "35?1" and "E?" give
                // "_imei35_1_esnE_".
                string report = File.ReadAllText(host.ReportFile("_imei35_1_esnE_"));
                Assert.Contains("<SecondColumn>flashed</SecondColumn>", report);
                Assert.Contains("<SecondColumn>Device preparation succeeded.</SecondColumn>", report);
                // Writing the report on removal also clears the log's items for any attached view.
                Assert.True(cleared);
                // A device that was never connected has no log.
                Assert.Null(host.Service<ActionReportLogManager>().GetLog(Host.NewDevice(imei: "unknown")));
            }
        }

        [Fact]
        public void DisposeStopsTheDeviceManagerFirstAndWritesOpenReports()
        {
            using (Host host = new Host().Start())
            {
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);
                host.Service<ActionReportLogManager>().GetLog(device).WriteEvent("still connected");
                List<string> stopped = new List<string>();
                foreach (IService service in new IService[] { host.Service<ActionReportLogManager>(), host.Devices, host.Service<IFeatureActivationPolicy>() })
                {
                    // Each state change is recorded by the sender's type name, so the list gives
                    // the order in which the watched services stopped.
                    service.ServiceStateChanged += (sender, e) => stopped.Add(sender.GetType().Name);
                }

                host.Loader.ApplicationCore.Dispose();

                Assert.Equal("DeviceManager", stopped[0]);
                // Three entries means each watched service changed state exactly once during
                // Dispose.
                Assert.Equal(3, stopped.Count);
                Assert.Equal(ServiceState.Stopped, host.Service<UserCredentialManager>().ServiceState);
                Assert.Equal(ServiceState.Stopped, host.Service<ServiceToolExceptionService>().ServiceState);
                // The device was never removed, yet Dispose writes its report with the event.
                Assert.Contains("still connected", File.ReadAllText(host.ReportFile("_imei350000000000001")));
            }
        }

        [Fact]
        public void ADeviceSeenAgainContinuesAnOlderReportWhichMovesToToday()
        {
            // Not wrapped in using, because this host is disposed by hand and its logs folder is
            // reused below.
            Host first = new Host().Start();
            Device device = Host.NewDevice();
            first.Devices.ConnectDevice(device);
            first.Service<ActionReportLogManager>().GetLog(device).WriteEvent("first visit");
            first.Devices.RemoveDevice(device);
            first.Loader.ApplicationCore.Dispose();
            string threeDaysAgo = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd");
            // Dated folders are named yyyy-MM-dd, so renaming today's folder makes the first
            // visit's report three days old.
            Directory.Move(Path.Combine(first.LogsFolder, "ActionReport", Host.Today), Path.Combine(first.LogsFolder, "ActionReport", threeDaysAgo));

            // The second host reuses the first host's logs folder, so the old report is there to
            // be found.
            using (Host host = new Host(first.LogsFolder, new string[0]).Start())
            {
                ActionReportLogManager manager = host.Service<ActionReportLogManager>();
                // This IMEI is the first device's IMEI without its last digit; its log must not
                // take over the old report, so a report is matched only by the whole id.
                Device prefixOfItsImei = Host.NewDevice(imei: "35000000000000");
                host.Devices.ConnectDevice(prefixOfItsImei);
                Assert.DoesNotContain("first visit", SecondColumns(manager.GetLog(prefixOfItsImei)));
                host.Devices.RemoveDevice(prefixOfItsImei);

                host.Devices.ConnectDevice(device);
                IActionReportLog log = manager.GetLog(device);
                bool failed = false;
                log.WritingFailed += (sender, e) => failed = true;
                log.WriteEvent("second visit");
                // Nothing has failed for this id, so retrying must not raise WritingFailed.
                manager.RetryWriting("_imei350000000000001");
                host.Devices.RemoveDevice(device);

                Assert.False(failed);
                // The reconnected device's log carries the rows of the earlier visit.
                Assert.Contains("first visit", SecondColumns(log));
                string report = File.ReadAllText(host.ReportFile("_imei350000000000001"));
                Assert.Contains("first visit", report);
                Assert.Contains("second visit", report);
                // The continued report sits in today's folder and the three-day-old copy is gone,
                // so the report moved rather than being copied.
                Assert.False(File.Exists(host.ReportFile("_imei350000000000001", threeDaysAgo)));
            }
        }

        [Fact]
        public void AFailedWriteIsReportedAndRetryWritesIt()
        {
            using (Host host = new Host().Start())
            {
                // The returned path is the one that the failed write's path is expected to begin
                // with, and it is the only entry left in the logs folder when nothing gets
                // written.
                string blocker = host.BlockLogsLocation();
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);
                IActionReportLog log = host.Service<ActionReportLogManager>().GetLog(device);
                ActionReportWritingFailedEventArgs failure = null;
                bool cleared = false;
                log.ClearAllItems += (sender, e) => cleared = true;
                // The handler repairs the logs location and retries from inside the event, while
                // the removal that raised it is still running.
                log.WritingFailed += (sender, e) =>
                {
                    failure = e;
                    host.Preference<string>("CommonLogs/CommonLogsLocation").Value = host.LogsFolder;
                    host.Service<ActionReportLogManager>().RetryWriting(e.ConnectionId);
                };

                host.Devices.RemoveDevice(device);

                // The failure names the same id the report file is named after, so it can be
                // passed straight to RetryWriting.
                Assert.Equal("_imei350000000000001", failure.ConnectionId);
                Assert.StartsWith(blocker, failure.PathOfFailed);
                // Items are cleared even though the first write failed.
                Assert.True(cleared);
                Assert.Contains("Device preparation succeeded.", File.ReadAllText(host.ReportFile("_imei350000000000001")));
            }
        }

        [Fact]
        public void CancelWritingClearsTheItemsWithoutWriting()
        {
            using (Host host = new Host().Start())
            {
                string blocker = host.BlockLogsLocation();
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);
                IActionReportLog log = host.Service<ActionReportLogManager>().GetLog(device);
                int cleared = 0;
                log.ClearAllItems += (sender, e) => cleared++;
                log.WritingFailed += (sender, e) => host.Service<ActionReportLogManager>().CancelWriting(e.ConnectionId);

                host.Devices.RemoveDevice(device);

                // Cancelling still clears the log once, and the logs folder holds only the
                // blocker, so no report was written under it.
                Assert.Equal(1, cleared);
                Assert.Equal(new[] { blocker }, Directory.GetFileSystemEntries(host.LogsFolder));

                // Nobody watches this log: cancelling it and failing to write it, at removal and at
                // the shutdown's write of every held report, throw nothing.
                Device unwatched = Host.NewDevice(imei: "350000000000002");
                host.Devices.ConnectDevice(unwatched);
                host.Service<ActionReportLogManager>().CancelWriting("_imei350000000000002");
                host.Devices.RemoveDevice(unwatched);
                host.Loader.ApplicationCore.Dispose();
                Assert.Equal(ServiceState.Stopped, host.Service<ActionReportLogManager>().ServiceState);
            }
        }

        [Fact]
        public void EnabledDecidesWhetherDevicesGetReportsAndTogglingKeepsOneLinePerEvent()
        {
            // Overrides the ActionReportLog section so that Enabled starts as false.
            using (Host host = new Host(Host.Section("ActionReportLog", "Enabled", "bool", "false")).Start())
            {
                ActionReportLogManager manager = host.Service<ActionReportLogManager>();
                int enabledChanged = 0;
                manager.EnabledChanged += (sender, e) => enabledChanged++;
                Device whileDisabled = Host.NewDevice();
                host.Devices.ConnectDevice(whileDisabled);
                // With reports disabled, a connected device gets no log.
                Assert.Null(manager.GetLog(whileDisabled));

                host.Preference<bool>("ActionReportLog/Enabled").Value = true;
                host.Preference<bool>("ActionReportLog/Enabled").Value = false;
                // Three changes of the switch must each raise EnabledChanged once.
                host.Preference<bool>("ActionReportLog/Enabled").Value = true;
                Device afterToggle = Host.NewDevice(imei: "350000000000002");
                host.Devices.ConnectDevice(afterToggle);

                Assert.Equal(3, enabledChanged);
                // The device connected while reports were disabled gets a log with its header once
                // they are turned on.
                Assert.Equal("Phone (T-1)", manager.GetLog(whileDisabled).LogItems[0].SecondColumn);
                // Exactly one identification row and one preparation row show that the three
                // switch changes did not make one event be logged several times.
                Assert.Single(manager.GetLog(afterToggle).LogItems, item => item.SecondColumn == "Device identification succeeded.");
                Assert.Single(manager.GetLog(afterToggle).LogItems, item => item.SecondColumn == "Device preparation succeeded.");
            }
        }

        [Fact]
        public void ReportsFollowTheLogsLocationUntilTheDefaultFolderIsChosenAgain()
        {
            using (Host host = new Host(Host.Section("CommonLogs", "UseDefaultFolder", "bool", "false")).Start())
            {
                string elsewhere = Path.Combine(host.LogsFolder, "elsewhere");
                // With UseDefaultFolder false, reports follow CommonLogsLocation.
                host.Preference<string>("CommonLogs/CommonLogsLocation").Value = elsewhere;
                Device device = Host.NewDevice();
                host.Devices.ConnectDevice(device);
                host.Devices.RemoveDevice(device);
                host.Preference<bool>("CommonLogs/UseDefaultFolder").Value = true;
                Device another = Host.NewDevice(imei: "350000000000002");
                host.Devices.ConnectDevice(another);
                host.Devices.RemoveDevice(another);

                // Report path layout: logs location, ActionReport, the date, the model name, then
                // the id followed by "_action_report.xml".
                Assert.True(File.Exists(Path.Combine(elsewhere, "ActionReport", Host.Today, "Phone (T-1)", "_imei350000000000001_action_report.xml")));
                // Once the default folder is chosen again, the next report goes to the default
                // location instead of "elsewhere".
                Assert.True(File.Exists(host.ReportFile("_imei350000000000002")));
            }
        }

        [Fact]
        public void DatedFoldersOlderThanTheStorageTimeAreDeletedAtStart()
        {
            // The host is not started yet, so the dated folders exist before Start runs the
            // cleanup.
            using (Host host = new Host(Host.Section("ActionReportLog", "StorageTime", "int", "30")))
            {
                // Thirty-one days is past the 30-day storage time, and 29 days is within it.
                string old = host.ReportFile("_imei1", DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd"));
                string kept = host.ReportFile("_imei1", DateTime.Now.AddDays(-29).ToString("yyyy-MM-dd"));
                string notADate = Path.Combine(host.LogsFolder, "ActionReport", "notes");
                foreach (string file in new[] { old, kept })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, string.Empty);
                }

                Directory.CreateDirectory(notADate);

                host.Start();

                // Two GetDirectoryName steps go from the file through its folder to the dated
                // folder, which must be gone as a whole.
                Assert.False(Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(old))));
                Assert.True(File.Exists(kept));
                // A folder whose name is not a date is left in place.
                Assert.True(Directory.Exists(notADate));
            }
        }
    }
}
