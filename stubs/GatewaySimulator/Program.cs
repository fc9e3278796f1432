// The gateway simulator as a program (stand-in for a WEC gateway and the RF loggers in its range):
//   GatewaySimulator.exe MAC LOGGER... [--broker HOST] [--static]
// MAC is 12 hex digits; each LOGGER is serial:type[:format=reading,reading...] with up to three sensors, e.g.
//   001122334455 101:LoggerWEC_01:TEMP_M100_P309=21.5,22 102:LoggerWEC_01:TEMP_M100_P309=4:RHUM_0_100=45.5
// --broker also serves the gateway through that MQTT broker; --static sends no LAN pings (a static-IP gateway).
using System;
using System.Linq;
using System.Threading;

namespace GatewaySimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] loggers = args.Skip(1).TakeWhile(a => !a.StartsWith("--")).ToArray();
            if (args.Length < 2 || args[0].Length != 12)
            {
                Console.Error.WriteLine("usage: GatewaySimulator.exe MAC serial:type[:format=reading,...]... [--broker HOST] [--static]");
                return 2;
            }
            SimulatedGateway gateway = new SimulatedGateway(args[0].ToUpperInvariant(), loggers.Select(SimulatedLogger.Parse));
            gateway.StartLan(!args.Contains("--static"));
            int broker = Array.IndexOf(args, "--broker");
            if (broker > 0)
            {
                gateway.StartCloud(args[broker + 1]);
            }
            Console.WriteLine("Gateway " + gateway.Mac + " with loggers " + string.Join(", ", gateway.Loggers.Select(l => l.Serial + " (" + l.Type + ")")) + " is running.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
