/*
 * Keeps a per-page count of measurements under the "MQTT" key in the plug-in database, so that
 * only pages that have grown get handled. MarkAllPagesAsProcessed walks every node, each of its
 * logs and each page, and stores that page's current count. RegisterPage reads the stored count
 * and recounts the page. When the page holds more, it parses the page with DataLog.getLog and
 * stores the new count only if the out value comes back zero.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Sockets;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace TempReportCore
{
	public class MQTTExport
	{
		
		public static void MarkAllPagesAsProcessed()
		{
			foreach (int serial in TempReport.API.PlugIns.Database.GetAllNodes())
			{
				foreach (string logID in TempReport.API.PlugIns.Database._getLogs(serial))
				{
					foreach (int pageNumber in TempReport.API.PlugIns.Database._getLogsPages(serial, logID))
					{
						byte[] pageData = TempReport.API.PlugIns.Database.getPage(serial, logID, pageNumber);
						TempReport.API.PlugIns.Database.setLogPageExportedValue("MQTT", serial, logID, pageNumber, DataLog.GetAmountOfMeasurements(new List<byte[]>() { pageData }));
					}
				}
			}
		}

		public static void RegisterPage(int serial, string logID, int pageNumber, byte[] pageData)
		{
            // Check if this page already has this number of measurements... if not process the page
            int pageExportedAmount = TempReport.API.PlugIns.Database.getLogPageExportedValue("MQTT", serial, logID, pageNumber);
            int amountOfMeasurements = DataLog.GetAmountOfMeasurements(new List<byte[]>() { pageData });

            // A page whose count is equal to or below the stored one is skipped. For example,
            // stored 10 and current 10 leaves the database unchanged.
            if (amountOfMeasurements > pageExportedAmount)
            {
                int paremeters;
                DataLog.getLog(new List<byte[]>() { pageData }, serial, false, out paremeters);
                if (paremeters == 0)
                {
                    TempReport.API.PlugIns.Database.setLogPageExportedValue("MQTT", serial, logID, pageNumber, amountOfMeasurements);
                }
            }
		}
    }
}
