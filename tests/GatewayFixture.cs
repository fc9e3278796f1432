using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using GatewaySimulator;
using TempReport.API;
using TempReport.API.PlugIns;
using Xunit;

namespace TempReportCore.Tests
{
    /// <summary>
    /// One simulated gateway for every test that goes through the static Gateway: two WEC-01 loggers and a pump logger
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        public const string Mac = "0A1B2C3D4E5F";
        public SimulatedGateway Simulator;
        public RegisteredGatewayInfo Lan;

        public GatewayFixture()
        {
            // Set before any logger is reached; the capture test expects a captured logger to take
            // this domain.
            AccessControl.Domain = 0x00C0FFEE;
            Simulator = new SimulatedGateway(Mac, new[] {
                SimulatedLogger.Parse("101:LoggerWEC_01:TEMP_M100_P309=21.5,22,22.5"),
                SimulatedLogger.Parse("102:LoggerWEC_01:TEMP_M100_P309=4:RHUM_0_100=45.5,46"),
                SimulatedLogger.Parse("201:PumpLogger_PULOG_02:TEMP_M100_P309=60") });
            Simulator.StartLan(true);
            Database.setGateway(new GatewayInfo() { MAC = Mac, Name = "Simulator" });
            // The gateway is listed only after the simulator has announced itself. Its name is the
            // database name "Simulator" with a "(LAN) " prefix.
            Lan = WaitFor(() => Gateway.GetAllGateways().FirstOrDefault(g => g.Name == "(LAN) Simulator" && g.Factory.IsAvailable(Mac)));
        }

        public SimulatedLogger Logger(int serial)
        {
            // Single throws if no logger, or more than one, has the serial.
            return Simulator.Loggers.Single(l => l.Serial == serial);
        }

        /// <summary>
        /// Polls up to 300 times, 100 ms apart, so it gives up after about 30 s. Null and false
        /// mean "not yet". Any other value ends the wait, even 0 for an int.
        /// </summary>
        public static T WaitFor<T>(Func<T> found)
        {
            for (int i = 0; i < 300; i++)
            {
                T value = found();
                if (value != null && !value.Equals(false))
                {
                    return value;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Waited 30 s in vain.");
        }

        /// <summary>
        /// Waits until a server listens on the TCP port of 127.0.0.1
        /// </summary>
        public static void WaitForPort(int port)
        {
            // Only a refused connection (SocketException) keeps waiting. Any other exception ends
            // the wait at once.
            WaitFor(delegate
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public void Dispose()
        {
            Simulator.Dispose();
        }
    }

    /// <summary>
    /// The tests over the library's static state (Gateway, Database, Settings, the log files) run one at a time
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
