/*
 * Runs the gateway layer against an MQTT broker. BrokerFixture starts mosquitto once for the
 * class, starts the simulator's cloud side on it and points Settings.CloudUrl at it, then waits
 * until the gateway "(Cloud) Simulator" is listed with the fixture's MAC available. xUnit builds a
 * new CloudGatewayTests for each test, and the constructor sets Gateway.factory back to that cloud
 * gateway, so the switch to another gateway in the last test does not carry over to the others.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Classes;
using TempReport.API;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Xunit;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Debian's mosquitto on 127.0.0.1:1883 as the cloud broker, with the simulator's cloud side on it
    /// </summary>
    public class BrokerFixture : IDisposable
    {
        public Process Broker;
        public RegisteredGatewayInfo Cloud;

        public BrokerFixture(GatewayFixture gateway)
        {
            // Standard error is redirected and then read asynchronously, so the broker's log
            // output is drained as it comes.
            Broker = Process.Start(new ProcessStartInfo("mosquitto", "-p 1883") { UseShellExecute = false, RedirectStandardError = true });
            Broker.BeginErrorReadLine();
            GatewayFixture.WaitForPort(1883);
            gateway.Simulator.StartCloud("127.0.0.1");
            Settings.CloudUrl = "mqtt://127.0.0.1";
            Cloud = GatewayFixture.WaitFor(() => Gateway.GetAllGateways().FirstOrDefault(g => g.Name == "(Cloud) Simulator" && g.Factory.IsAvailable(GatewayFixture.Mac)));
        }

        public void Dispose()
        {
            Broker.Kill();
        }
    }

    [Collection("Gateway")]
    public class CloudGatewayTests : IClassFixture<BrokerFixture>
    {
        private GatewayFixture fixture;
        private BrokerFixture broker;

        public CloudGatewayTests(GatewayFixture fixture, BrokerFixture broker)
        {
            this.fixture = fixture;
            this.broker = broker;
            Gateway.factory = broker.Cloud;
        }

        [Fact]
        public void LoggersAreCollectedAndRefreshedThroughTheBroker()
        {
            Assert.True(Gateway.IsConnected());

            Assert.Equal(new[] { 101, 102 }, RFPort.collect().Select(n => n.SerialNumber).OrderBy(s => s));
            // Only the simulator's own logger object is changed here, so Bvolt reads 2900 only if
            // refreshBatch fetched the status through the broker.
            fixture.Logger(102).BatteryVoltage = 2900;
            RFNode node = new RFNode(102);
            node.refreshBatch(AccessControl.GetAccessFor(Permissions.OWNER, 102), true);
            Assert.Equal(2900, node.Status.Bvolt);
            Assert.Equal(fixture.Logger(102).RawValue(1, DateTime.UtcNow), node.Status.Sensor2.Value);
        }

        [Fact]
        public void ReportOnThePublicTopicRaisesOnReport()
        {
            // Stopping freezes the log, because End then returns StoppedAt. RawValue read after
            // the report therefore gives the value the report carried, however long the round trip
            // takes.
            fixture.Logger(101).Stop(DateTime.UtcNow);
            ReadRFReportAnswer report = null;
            Gateway.OnReportEventHandler onReport = r => report = r;
            Gateway.OnReport += onReport;
            try
            {
                fixture.Simulator.SendReport(101);
                GatewayFixture.WaitFor(() => report != null && report.NodeSerialID == 101);
            }
            finally
            {
                Gateway.OnReport -= onReport;
            }
            Assert.Equal(fixture.Logger(101).RawValue(0, DateTime.UtcNow), report.Sensor1Value);
        }

        [Fact]
        public void RequestToASilentGatewayReturnsNullWhenCanceled()
        {
            MqttClient silent = new MqttClient("127.0.0.1");
            silent.Connect("silent-gateway");
            // Announces a gateway on the ping topic that has nothing behind it to answer requests.
            // The payload is a count of seconds from a fixed epoch, written as the eight bytes
            // BitConverter gives for a long.
            silent.Publish("zenlavo_cloud/ping/0B0000000001", BitConverter.GetBytes((long)(DateTime.UtcNow - new DateTime(2001, 1, 1)).TotalSeconds), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
            TempReport.API.PlugIns.Database.setGateway(new GatewayInfo() { MAC = "0B0000000001", Name = "Silent" });
            Gateway.factory = GatewayFixture.WaitFor(() => Gateway.GetAllGateways().FirstOrDefault(g => g.Name == "(Cloud) Silent" && g.Factory.IsAvailable("0B0000000001")));

            Task<DongleGetStatusAnswer> request = Task.Run(() => Gateway.sendMessage(new DongleGetStatusRequest()));
            // The pause gives the request time to be sent and left waiting before the cancel.
            // Wait(5000) then checks that the cancel is what releases it.
            Thread.Sleep(1000);
            Gateway.CancelGatewayRequest();

            Assert.True(request.Wait(5000));
            Assert.Null(request.Result);
        }
    }
}
