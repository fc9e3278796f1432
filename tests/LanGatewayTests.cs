/*
 * Drives the library's static Gateway, RFPort and RFNode calls against the simulated LAN gateway
 * of the shared fixture. Each test then checks the effect on the simulated loggers and gateway, or
 * checks what the library reads back from them. Logger state set directly on the simulator
 * persists from one test to the next. For that reason some tests put back what they change, such
 * as domain, serial and alarm flags, or only check values that do not depend on earlier tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Classes;
using GatewaySimulator;
using TempReport.API;
using TempReport.API.PlugIns;
using Xunit;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Shares the one fixture and runs one test at a time with OfflineTests, which names the same
    /// collection.
    /// </summary>
    [Collection("Gateway")]
    public class LanGatewayTests
    {
        /// <summary>
        /// Tests reach the simulated loggers through its Logger method, which uses Single and so
        /// throws unless exactly one logger has the serial.
        /// </summary>
        private GatewayFixture fixture;
        /// <summary>
        /// Passed by ref to every request and RFNode call that takes a power level, so any level a
        /// call stores in it is used by the next call in the same test. xUnit builds a new instance
        /// per test, so it starts at Low each time.
        /// </summary>
        private Range power = Range.Low;

        /// <summary>
        /// Runs before every test. Setting Gateway.factory back to the fixture's LAN entry undoes
        /// tests that switch to the Static or Unplugged gateway.
        /// </summary>
        public LanGatewayTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
            Gateway.factory = fixture.Lan;
        }

        /// <summary>
        /// Builds the OWNER password for one serial. After a logger is renumbered, a new password
        /// must be asked for with the new serial, as the serial test does with 111.
        /// </summary>
        private static AccessControl.Password Access(int serial)
        {
            return AccessControl.GetAccessFor(Permissions.OWNER, serial);
        }

        /// <summary>
        /// Drops the fraction of a second. For example, 10:00:05.734 has 7,340,000 ticks past the
        /// second, and subtracting them gives 10:00:05.000. Mission stamps that the tests compare
        /// for equality after a round trip through the logger then have no fraction to lose.
        /// </summary>
        private static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        [Fact]
        public void GatewayIsFoundByItsPingOrByItsStaticAddress()
        {
            Assert.True(Gateway.IsConnected());
            // Registers a second gateway with a fixed IP address and a different MAC, so it is
            // found by address rather than by a ping.
            Database.setGateway(new GatewayInfo() { MAC = "0A0000000001", Name = "Static", IPAddress = "127.0.0.1" });
            Gateway.factory = Gateway.GetAllGateways().First(g => g.Name == "(LAN) Static");

            Assert.True(Gateway.IsConnected());
            // A MAC that was never registered is not reported as available through the static
            // entry.
            Assert.False(Gateway.factory.Factory.IsAvailable("0A0000000002"));
            Assert.Equal(Convert.ToUInt64(GatewayFixture.Mac, 16), Gateway.sendMessage(new DongleGetRevisionRequest()).MAC);
            Thread.Sleep(26000); // the factory's worker drops the gateways that have not pinged for 20 s, but not a static one
            // Running the request on a task turns a hang into a false return from Wait after 10 s,
            // instead of a stuck test run.
            Assert.True(Task.Run(() => Gateway.sendMessage(new DongleGetStatusRequest())).Wait(10000));
        }

        [Fact]
        public void CollectFindsTheWec01LoggersOnly()
        {
            List<RFNode> nodes = RFPort.collect();

            // The simulator also holds logger 201, whose type is not LoggerWEC_01; the expected
            // set leaves it out.
            Assert.Equal(new[] { 101, 102 }, nodes.Select(n => n.SerialNumber).OrderBy(s => s));
        }

        [Fact]
        public void RefreshReadsTheLoggersState()
        {
            // The flag is set on the simulator before the refresh, so the node can only learn of
            // it from the refresh reply.
            fixture.Logger(102).AlarmFlags = AlarmFlags.IsAlarm2Triggered;
            RFNode node = new RFNode(102);

            node.refreshBatch(Access(102), true);

            // 1040 and 455 are the encodings of 4 and 45.5, logger 102's first listed values in
            // the fixture. They follow the same ten-steps-per-unit scale as 21.5 to 1215 in the
            // converter test.
            Assert.Equal("1:" + Converter.FormatValueText(DataFormat.TEMP_M100_P309, 1040) + " 2:" + Converter.FormatValueText(DataFormat.RHUM_0_100, 455), node.CurrentValues);
            // Only checks that the text agrees with IsRunning, since other tests start and stop
            // logger 102.
            Assert.Equal(node.IsRunning ? "logging" : "stopped", node.RunningStatus);
            Assert.True(node.IsAlarmExist);
            Assert.True(node.IsAlarm2Triggered);
            Assert.Equal(2030, node.SoftwareRevision);
            Assert.Equal(1002, node.HardwareRevision);
            Assert.Equal(3000, node.Status.Bvolt);
        }

        [Fact]
        public void StartStopAndClearAlarmsChangeTheLogger()
        {
            RFNode node = new RFNode(101);
            // Starts three minutes back at a one-minute period. Readings at -3, -2, -1 and 0
            // minutes make the four counted below.
            DateTime start = Now().AddMinutes(-3);
            LoggerTask task = new LoggerTask() { MissionTimeStamp = start, Sensor1MeasurementPeriod = MeasurementPeriod._1_Min };

            node.startLoggerBatch(Access(101), task, "Cold room", "Batch 7");
            // The alarm is raised after the start, so the refresh must pick up flags that change
            // during a mission.
            fixture.Logger(101).AlarmFlags = AlarmFlags.IsAlarm1Triggered;
            node.refreshBatch(Access(101), false);

            Assert.True(node.IsRunning);
            Assert.Equal("logging", node.RunningStatus);
            Assert.Equal(start, node.MissionTimeStamp);
            Assert.Equal(MeasurementPeriod._1_Min, node.Sensor1MeasurementPeriod);
            Assert.Equal(4, node.Sensor1LogCount);
            Assert.Equal("Cold room", fixture.Logger(101).Location);
            Assert.True(node.IsAlarm1Triggered);

            // No refresh follows, so clearAlarmsBatch and stopLoggerBatch must update the node's
            // own properties as well as the logger.
            node.clearAlarmsBatch(Access(101));
            Assert.False(node.IsAlarmExist);
            node.stopLoggerBatch(Access(101));
            Assert.False(node.IsRunning);
            Assert.Equal("stopped", node.RunningStatus);
        }

        [Fact]
        public void SecurityIsWrittenReadAndCaptured()
        {
            RFNode node = new RFNode(102);

            node.writeSecurityBatch(Access(102), 0x0BADF00D);
            // readDomain returns a uint, hence the u suffix. It still succeeds with Access(102)
            // after the domain change.
            Assert.Equal(0x0BADF00Du, RFNode.readDomain(Access(102), 102, ref power));

            // Writes the home domain back to AccessControl.Domain. The groups of four after the
            // two permissions line up with password slots 0 to 3, as the asserts on slots 0 and 3
            // show; slots 1 and 2 are written as false with zeros and null.
            node.writeSecurityBatch(Access(102), AccessControl.Domain, Permissions.ALL, Permissions.NONE,
                true, 0x1111, Permissions.OWNER, "Site", false, 0, 0, null, false, 0, 0, null, true, 0x3333, Permissions.ALL, "Boss");
            node.readSecurityBatch(Access(102));
            Assert.Equal(Permissions.ALL, node.HomeDomainPermission);
            Assert.Equal(Permissions.OWNER, node.Password0Permission);
            Assert.Equal(Permissions.ALL, node.Password3Permission);
            Assert.Equal("Boss", fixture.Logger(102).PasswordComments[3]);

            // A logger with no domain and full alien rights. Capture must take it over: it gets
            // the fixture's domain, alien rights go to NONE, and the logger is put in logger mode.
            fixture.Logger(102).Domain = 0;
            fixture.Logger(102).AlienRights = Permissions.ALL;
            Assert.True(node.Capture());
            Assert.Equal(AccessControl.Domain, RFNode.readDomain(Access(102), 102, ref power));
            Assert.Equal(Permissions.NONE, fixture.Logger(102).AlienRights);
            Assert.True(fixture.Logger(102).IsLoggerMode);

            // The gateway owner is stored apart from any logger domain and reads back as written.
            RFPort.setGatewayOwner(0x4242);
            Assert.Equal(0x4242u, RFPort.readGatewayOwner());
        }

        [Fact]
        public void DownloadStoresTheLogThatDataLogParsesAndExports()
        {
            RFNode node = new RFNode(101);
            // Twenty minutes at one second gives readings at 0 to 1200 s, 1201 in all, which the
            // check for more than 1200 needs. Now() keeps the start a whole second, so the exact
            // StartDate match can succeed.
            DateTime start = Now().AddMinutes(-20);
            node.startLoggerBatch(Access(101), new LoggerTask() { MissionTimeStamp = start, Sensor1MeasurementPeriod = MeasurementPeriod._1_Sec }, "Freezer", "");
            node.stopLoggerBatch(Access(101));
            List<RFNode.ProgressCallbackResult> progress = new List<RFNode.ProgressCallbackResult>();

            // Downloads the log pages into the Database and reports progress through the callback.
            // Every report must carry the final page count.
            node.syncLogBatch(p => progress.Add(p), Access(101));

            // Logger 101 can hold logs from other tests, so this log is picked by its start date.
            RFNode.Log log = node.Logs.Single(l => l.StartDate == start);
            // Pages holds page numbers, and the bytes are read back from the Database where the
            // download stored them.
            List<byte[]> pages = log.Pages.Select(p => Database.getPage(101, log.LogID, p)).ToList();
            Assert.Equal(fixture.Logger(101).LogPages(DateTime.UtcNow).Count, pages.Count);
            Assert.NotEmpty(progress);
            Assert.All(progress, p => Assert.Equal(pages.Count, p.TotalPages));
            int processed;
            DataLog data = DataLog.getLog(pages, 101, false, out processed);
            List<double> readings = data.values[(int)Sensor.Sensor1].Select(v => Converter.DecodeValue(DataFormat.TEMP_M100_P309, (int)v)).ToList();
            Assert.True(readings.Count > 1200);
            // Reading k must equal the simulator's reading k of sensor 0, so none is dropped,
            // repeated or moved.
            Assert.Equal(Enumerable.Range(0, readings.Count).Select(k => fixture.Logger(101).Reading(0, k)), readings);
            // getTimeStamp gives UTC while start is local, hence the conversion.
            Assert.Equal(start.ToUniversalTime(), data.getTimeStamp(Sensor.Sensor1));
            Assert.Equal("Freezer", log.Location);
            // At one second apart the last reading is start plus count minus one seconds. For
            // example, 1201 readings end 1200 s, or 20 minutes, after the start.
            Assert.Equal(start.AddSeconds(readings.Count - 1).ToString("dd/MM/yyyy HH:mm:ss"), log.LastMeasurement);
        }

        [Fact]
        public void NodeCommandsReachTheLogger()
        {
            SimulatedLogger logger = fixture.Logger(102);
            // The simulator keeps the change as ClockOffset. The 59 to 61 minute range absorbs the
            // time between DateTime.Now and the request's arrival.
            SetNodeTimeRequest.Send(Access(102), ref power, 102, DateTime.Now.AddHours(1));
            Assert.InRange(logger.ClockOffset.TotalMinutes, 59, 61);

            RunPrescriptRequest.Send(Access(102), ref power, 102, PrescriptCommand.StopOrRun, 1);
            Assert.True(logger.IsRunning);

            WriteNodeTaskUDBRequest.Send(Access(102), ref power, 102, new LoggerTask() { MissionTimeStamp = Now(), Sensor1MeasurementPeriod = MeasurementPeriod._5_Min });
            // The period written must come back from the CurrentLoggerTaskAndStatus block.
            Assert.Equal(MeasurementPeriod._5_Min, RFPort.readNodeTaskUDB(Access(102), ref power, 102, TasksUDBNo.CurrentLoggerTaskAndStatus, 0).CurrentTask.Sensor1MeasurementPeriod);

            // Set on the simulator directly, then read back over the gateway.
            logger.AlarmTask = new AlarmTasks() { Preprocessor1 = new Preprocessor() { Threshold = 1234 } };
            Assert.Equal(1234, ReadAlarmTaskUDBRequest.Send(Access(102), ref power, 102).Preprocessor1.Threshold);
            Assert.Equal(2030, GetNodeRevisionRequest.Send(Access(102), ref power, 102).SoftwareRevision.ToInt());

            SetRFPasswordRequest.Send(Access(102), ref power, 102, PassCmd.WR_ALIEN_AR, 0, Permissions.OWNER);
            Assert.Equal(Permissions.OWNER, logger.AlienRights);

            // The logger is stopped and the node refreshed before the system page is read. The
            // bytes returned must equal page 0 of the simulator's log.
            logger.Stop(DateTime.UtcNow);
            new RFNode(102).refreshBatch(Access(102), false);
            byte[] systemPage = new RFNode(102).RetrieveSystemPage(102, Access(102), 0, "no system page", null, null);
            Assert.Equal(logger.LogPages(DateTime.UtcNow)[0], systemPage);
            RFPort.wakeUpNode(ref power, 102, Access(102));
            Assert.True(logger.IsAwake);
            // Both stamps are compared as whole seconds through the simulator's Seconds helper.
            Assert.Equal(SimulatedLogger.Seconds(logger.SecurityTimeStamp), SimulatedLogger.Seconds(new RFNode(102).SecurityTimeStamp));
            new RFNode(102).sleep();
            Assert.False(logger.IsAwake);
            // Block 3 is checked at 3 * 256 = 768 in the simulator's Eeprom, so blocks there are
            // 256 bytes apart.
            WriteNodeBinaryUDBRequest.Send(Access(102), ref power, 102, BinaryUDBNo.EEPROM, 3, new byte[] { 7, 8, 9 });
            Assert.Equal(new byte[] { 7, 8, 9 }, logger.Eeprom[3 * 256]);
        }

        [Fact]
        public void TextAndSerialOfALoggerAreWritten()
        {
            // The domain is read first and set back after the text round trip, so later tests
            // using Access(101) see the domain logger 101 had before.
            uint domain = fixture.Logger(101).Domain;
            WriteNodeTextUDBRequest.Send(Access(101), ref power, 101, TextUDBNo.OwnerUserID, "Lab");
            Assert.Equal("Lab", ReadNodeTextUDBRequest.Send(Access(101), ref power, 101, TextUDBNo.OwnerUserID));
            fixture.Logger(101).Domain = domain;

            // Loggers[0] is logger 101, the first the fixture built. Once renumbered, it is
            // addressed as 111 with Access(111) to set it back to 101.
            SetNodeSerialRequest.Send(Access(101), ref power, 101, 111);
            Assert.Equal(111, fixture.Simulator.Loggers[0].Serial);
            SetNodeSerialRequest.Send(Access(111), ref power, 111, 101);
            Assert.Equal(101, fixture.Simulator.Loggers[0].Serial);
        }

        [Fact]
        public void DongleCommandsReachTheGateway()
        {
            SimulatedGateway simulator = fixture.Simulator;
            Assert.Equal(Script.NONE, Gateway.sendMessage(new DongleGetStatusRequest()).Script);
            Assert.Equal(simulator.FirmwareRevision.ToInt(), Gateway.sendMessage(new DongleGetRevisionRequest()).FirmwareRevision.ToInt());
            // Only checks that sending watchdog command 7 does not throw.
            DongleWatchdogRequest.Send((DongleWatchdogCommands)7);

            // ABS_TIME is set two hours back and passed through setRTCTime before sending. The
            // simulator keeps the difference, checked with a minute of slack either side.
            DongleSetTimeRequest setTime = new DongleSetTimeRequest() { ABS_TIME = DateTime.Now.AddHours(-2) };
            setTime.setRTCTime(setTime.ABS_TIME);
            Gateway.sendMessage(setTime);
            Assert.InRange(simulator.ClockOffset.TotalMinutes, -121, -119);

            Gateway.sendMessage(new DongleSetOutputRequest() { Device = (DongleOutputDevice)2, State = 1 });
            Assert.Equal(1, simulator.Outputs[2]);
            // Round trip of text slot 5; the answer's Data holds the bytes, decoded as UTF-8.
            Gateway.sendMessage(new DongleSetEEPROMTextRequest(5, "Site A"));
            Assert.Equal("Site A", Encoding.UTF8.GetString(Gateway.sendMessage(new DongleGetEEPROMTextRequest(5)).Data));
            // Read before the request, so the check counts one restart whatever earlier tests did.
            uint restarts = simulator.WifiRestarts;
            Gateway.sendMessage(new DongleRestarWiFiRequest());
            Assert.Equal(restarts + 1, simulator.WifiRestarts);

            Gateway.sendMessage(new DongleMezStatusRequest());
            Assert.Equal(Convert.ToUInt64(GatewayFixture.Mac, 16), Gateway.sendMessage(new DongleMezRevisionRequest()).MAC);
            Gateway.sendMessage(new RFTRelayRequest() { IsOn = true });
            Assert.True(simulator.IsRelayOn);
            Gateway.sendMessage(new RFTRevisionRequest());
            // The status session must be the simulator's current one.
            Assert.Equal(simulator.Session, Gateway.sendMessage(new GetRFTStatusRequest()).Session);

            // An alarm on logger 201 must appear in the status alarm list and be the one
            // GetRFTAlarmRequest returns. The flags are cleared afterwards so the alarm does not
            // linger.
            fixture.Logger(201).AlarmFlags = AlarmFlags.IsAlarm1Triggered;
            Assert.Contains(Gateway.sendMessage(new GetRFTStatusRequest()).Alarms, a => a.SerialNumber == 201);
            Assert.Equal(201, Gateway.sendMessage(new GetRFTAlarmRequest()).SerialNumber);
            fixture.Logger(201).AlarmFlags = 0;

            // Starts and stops logger 201 at once, with a one-minute period on sensor 1 only. The
            // datalog report must then hold the last page of that log.
            fixture.Logger(201).Start(DateTime.UtcNow, new MeasurementPeriod[] { MeasurementPeriod._1_Min, 0, 0 }, false, "", "");
            fixture.Logger(201).Stop(DateTime.UtcNow);
            GetDatalogReportAnswer datalog = GetDatalogReportRequest.Send();
            Assert.Equal(201, datalog.SerialNumber);
            Assert.Equal(fixture.Logger(201).LogPages(DateTime.UtcNow).Last(), datalog.Page);
            fixture.Simulator.SendReport(201);
            Assert.Equal(201, Gateway.sendMessage(new ReadRFReportRequest()).NodeSerialID);
        }

        [Fact]
        public void UnsolicitedPromtsReachTheProgram()
        {
            // Logger 102 is stopped before its report is pushed. The expected sensor 2 value is
            // read from the simulator after the report arrives.
            fixture.Logger(102).Stop(DateTime.UtcNow);
            ReadRFReportAnswer report = null;
            GetRFTAlarmAnswer alarm = null;
            // The handlers only store the last report and alarm in locals. The test polls those
            // locals with WaitFor, which retries every 100 ms for up to 30 s.
            Gateway.OnReportEventHandler onReport = r => report = r;
            Gateway.OnAlarmEventHandler onAlarm = a => alarm = a;
            Gateway.OnReport += onReport;
            Gateway.OnAlarm += onAlarm;
            // Gateway is static and would keep the handlers in later tests, so finally removes
            // them even when an assert fails.
            try
            {
                fixture.Simulator.SendReport(102);
                // Waits for a report of 102 in particular, in case another logger's report arrives
                // first.
                GatewayFixture.WaitFor(() => report != null && report.NodeSerialID == 102);
                Assert.Equal(DataFormat.RHUM_0_100, report.Sensor2Format);
                Assert.Equal(fixture.Logger(102).RawValue(1, DateTime.UtcNow), report.Sensor2Value);

                fixture.Simulator.RaiseAlarm(101, AlarmFlags.IsAlarm2Triggered);
                GatewayFixture.WaitFor(() => alarm != null);
                Assert.Equal(101, alarm.SerialNumber);
                Assert.True(alarm.AlarmFlags.HasFlag(AlarmFlags.IsAlarm2Triggered));
            }
            finally
            {
                Gateway.OnReport -= onReport;
                Gateway.OnAlarm -= onAlarm;
            }

            fixture.Logger(102).Location = "Dock 4";
            // The location is changed on the simulator and pushed as text 1. Each poll builds a
            // new RFNode to see the stored value.
            fixture.Simulator.SendText(102, 1);
            GatewayFixture.WaitFor(() => new RFNode(102).Location == "Dock 4");

            fixture.Logger(102).AlarmTask = new AlarmTasks() { Preprocessor2 = new Preprocessor() { Threshold = 777 } };
            fixture.Simulator.SendAlarmTask(102);
            // The null check comes first, so the poll returns false instead of failing while no
            // alarm task has been stored yet.
            GatewayFixture.WaitFor(() => Database.getNodeValue(102, "AlarmTask") != null && new RFNode(102).AlarmTask.Preprocessor2.Threshold == 777);

            SimulatedLogger pump = fixture.Logger(201);
            pump.Start(DateTime.UtcNow.AddMinutes(-2), new MeasurementPeriod[] { MeasurementPeriod._1_Min, 0, 0 }, false, "", "");
            fixture.Simulator.SendLastPage(201);
            // Pushed pages are stored under a log id made from the local mission start in
            // ddMMyyyyHHmmss form.
            string logId = pump.MissionStart.Value.ToLocalTime().ToString("ddMMyyyyHHmmss");
            GatewayFixture.WaitFor(() => Database.getPage(201, logId, 0) != null);
            int processed;
            DataLog page = DataLog.getLog(new List<byte[]>() { Database.getPage(201, logId, 0) }, 201, false, out processed);
            Assert.Equal(SimulatedLogger.Seconds(pump.MissionStart), SimulatedLogger.Seconds(page.MissionStartDate));
            Assert.NotEmpty(page.values[(int)Sensor.Sensor1]);
            // Every sensor 1 reading must be the pump's 60, compared rounded to one decimal place.
            Assert.All(page.values[(int)Sensor.Sensor1], v => Assert.Equal(60, Converter.DecodeValue(DataFormat.TEMP_M100_P309, (int)v), 1));
        }

        [Fact]
        public void ErrorStatusesGiveTheExceptionsTheCodeIntends()
        {
            // No logger 999 exists, so no answer comes and the send ends in a TimeoutException.
            Assert.Throws<TimeoutException>(() => GetNodeRevisionRequest.Send(Access(999), ref power, 999));
            // Command 9 is refused by the simulator, and the status comes back as an Exception
            // carrying the dongle text. Assert.Throws needs the exact type, so a subclass would
            // fail.
            Assert.StartsWith("Dongle answer: Illegal parameters", Assert.Throws<Exception>(() => Gateway.sendMessage(new RunPrescriptRequest() { NodeSerialID = 102, PrescriptCommand = (PrescriptCommand)9 })).Message);
            // With no alarm flags set anywhere, the alarm request returns null instead of
            // throwing.
            fixture.Simulator.Loggers.ForEach(l => l.AlarmFlags = 0);
            Assert.Null(Gateway.sendMessage(new GetRFTAlarmRequest()));

            // No simulator answers for this MAC. Wait wraps the failure of WaitForScriptComplete
            // in an AggregateException. If the wait took longer than 15 s, Wait would return false
            // and Assert.Throws would fail.
            Database.setGateway(new GatewayInfo() { MAC = "0A0000000003", Name = "Unplugged" });
            Gateway.factory = Gateway.GetAllGateways().First(g => g.Name == "(LAN) Unplugged");
            Task waiting = Task.Run(() => RFPort.WaitForScriptComplete());
            Assert.Equal("Gateway is not responding.", Assert.Throws<AggregateException>(() => waiting.Wait(15000)).InnerException.Message);
        }
    }
}
