/*
 * Runs one session against a logger gateway from the command line: registers the gateway by its
 * MAC, polls until a reachable factory reports it available, then collects and refreshes the
 * loggers. The first logger gets a mission with a one-second period on sensor 1. Its log is then
 * downloaded page by page, rebuilt from the pages stored in Database, and sensor 1 is written to a
 * DTA file in the temp directory. Exit code 2 means wrong arguments, 1 means no gateway or no
 * logger, 0 means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Classes;
using TempReport.API;
using TempReport.API.PlugIns;
using TempReportCore;

namespace Example
{
    /// <summary>
    /// Uses TempReportCore as a program does: finds the gateway, searches and refreshes the loggers, starts a mission
    /// on the first one, downloads its log and exports its first sensor to a DTA file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe MAC");
                return 2;
            }
            // The MAC is upper-cased once, so the same string is registered and then compared in
            // the polling loop.
            string mac = args[0].ToUpperInvariant();
            Database.setGateway(new GatewayInfo() { MAC = mac, Name = "Example" });
            Gateway.factory = null;
            // This makes up to 100 tries 200 ms apart, about 20 seconds, and stops at the first
            // gateway that matches.
            for (int i = 0; i < 100 && Gateway.factory == null; i++)
            {
                Thread.Sleep(200);
                Gateway.factory = Gateway.GetAllGateways().FirstOrDefault(g => g.Mac == mac && g.Factory.IsAvailable(mac));
            }
            if (Gateway.factory == null)
            {
                Console.WriteLine("Gateway " + mac + " was not found.");
                return 1;
            }
            Console.WriteLine("Gateway " + Gateway.factory.Name);

            List<RFNode> nodes = RFPort.collect();
            foreach (RFNode node in nodes)
            {
                // GetAccessFor returns the home domain if it holds OWNER, else a known password
                // that holds it, else the domain anyway.
                node.refreshBatch(AccessControl.GetAccessFor(Permissions.OWNER, node.SerialNumber), true);
                Console.WriteLine("Logger " + node.SerialNumber + ": " + node.RunningStatus + ", " + node.CurrentValues);
            }
            if (nodes.Count == 0)
            {
                Console.WriteLine("No logger answered.");
                return 1;
            }

            RFNode logger = nodes[0];
            AccessControl.Password access = AccessControl.GetAccessFor(Permissions.OWNER, logger.SerialNumber);
            LoggerTask task = new LoggerTask() { MissionTimeStamp = DateTime.Now, Sensor1MeasurementPeriod = MeasurementPeriod._1_Sec };
            logger.startLoggerBatch(access, task, "Example", "Started by the example");
            Console.WriteLine("Mission started on logger " + logger.SerialNumber);
            Thread.Sleep(3000);
            logger.refreshBatch(access, false);

            logger.syncLogBatch(p => Console.WriteLine("Downloaded page " + p.CurrentPage + " of " + p.TotalPages), access);
            // The log ID is the mission time stamp written as day, month, year, hours, minutes and
            // seconds with no separators. First throws if no downloaded log matches it.
            RFNode.Log log = logger.Logs.First(l => l.LogID == logger.MissionTimeStamp.Value.ToString("ddMMyyyyHHmmss"));
            int processed;
            DataLog data = DataLog.getLog(log.Pages.Select(p => Database.getPage(logger.SerialNumber, log.LogID, p)).ToList(), logger.SerialNumber, false, out processed);
            string file = Path.Combine(Path.GetTempPath(), logger.SerialNumber + ".dta");
            data.saveToDTA(file, logger.SerialNumber, Sensor.Sensor1, log.Location);
            Console.WriteLine(data.getValueCount(Sensor.Sensor1) + " readings of sensor 1 exported to " + file);
            return 0;
        }
    }
}
