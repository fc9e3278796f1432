using TempReport.API;
using TempReport.API.PlugIns;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TempReportCore
{
    public static class DataLogHistory
    {
        /// <summary>
        /// Parses one page on its own as a DataLog. Any exception yields false, leaving
        /// lastMeasurement null and log untouched. Location is only overwritten by a non-empty
        /// value.
        /// </summary>
        private static bool extractLocationAndLastMeasurement(byte[] data, 
            out DateTime? lastMeasurement, ref DatalogObject log)
        {
            lastMeasurement = null;
                        
            try
            {
                int errorIndex;
                List<byte[]> arr = new List<byte[]>();
                arr.Add(data);
                DataLog dl = new DataLog(arr, false, out errorIndex);

                if (dl.LastMeasurementDate.HasValue)
                {
                    // Converted to local time because the stored value is parsed back with
                    // AssumeLocal, so both sides of the comparison are local wall-clock times.
                    lastMeasurement = dl.LastMeasurementDate.Value.ToLocalTime();
                }

                if (string.IsNullOrEmpty(dl.Location) == false)
                {
                    log.Location = dl.Location;
                }
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private static void ProcessMetadata(int serialNumber, string logId, byte[] data)
        {
            DatalogObject log = new DatalogObject(serialNumber, logId);

            DateTime? lastMeasurement = null;

            if (extractLocationAndLastMeasurement(data, out lastMeasurement, ref log))
            {
                if (lastMeasurement.HasValue)
                {
                    DateTime maxLast = new DateTime(1970, 01, 01, 00, 00, 00, DateTimeKind.Utc);
                    // TryParseExact overwrites maxLast even on failure, with DateTime.MinValue. A
                    // missing or malformed stored value therefore lets any measurement replace it.
                    DateTime.TryParseExact(
                        Database.getLogsParameter(serialNumber, logId, "LastMeasurement"),
                        "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal,
                        out maxLast);

                    // The stored value only moves forward. A page with an older last measurement
                    // leaves it unchanged.
                    if (lastMeasurement > maxLast)
                    {
                        DateTime aux = lastMeasurement.Value;
                        // Written in the same pattern it is parsed with, so the next comparison
                        // reads it back to the second.
                        string lastdb = aux.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        Database.setLogsParameter(serialNumber, logId, "LastMeasurement", lastdb);
                    }
                }
                // A log with no location of its own takes the node's location. This applies only
                // when logId equals the node's mission timestamp formatted as ddMMyyyyHHmmss.
                if (log.Location == null)
                {
                    var lastMission = Database.getNodeDateValue(serialNumber, "MissionTimeStamp");
                    if (lastMission != null && lastMission.HasValue)
                    {
                        string invariantLastMissionTimeStamp = lastMission.Value.ToString("ddMMyyyyHHmmss");
                        if (logId == invariantLastMissionTimeStamp)
                        {
                            log.Location = Database.getNodeValue(serialNumber, "Location");
                        }
                    }
                }
            }       
        }

        
        /// <summary>
        /// Registers multiple data log pages in the TempReport database.
        /// </summary>
        /// <param name="serialNumbers">A list of serial numbers representing the recorders.</param>
        /// <param name="logids">A list of log IDs.</param>
        /// <param name="pageNumbers">A list of page numbers.</param>
        /// <param name="pages">A list of raw page data as byte arrays.</param>
        public static void RegisterPages(List<int> serialNumbers, List<string> logids, List<int> pageNumbers, List<byte[]> pages)
        {
            // Pages are stored before any parsing, so a page that fails to parse is still kept.
            // The four lists are indexed in parallel and must be at least as long as pages.
            Database.setPages(serialNumbers, logids, pageNumbers, pages);

            for (int i = 0; i < pages.Count; i++)
            {
                ProcessMetadata(serialNumbers[i], logids[i], pages[i]);
            }
        }

        /// <summary>
        /// Registers a single data log page in the TempReport database.
        /// </summary>
        /// <param name="serialNumber">The serial number of the recorder.</param>
        /// <param name="logId">The ID of the log to process.</param>
        /// <param name="pageNumber">The page number of the log.</param>
        /// <param name="data">The raw log data as a byte array.</param>
        public static void RegisterPage(int serialNumber, string logId, int pageNumber, byte[] data)
        {
            Database.setPages(new List<int>() { serialNumber },
                              new List<string>() { logId },
                              new List<int>() { pageNumber },
                              new List<byte[]>() { data });

            ProcessMetadata(serialNumber, logId, data);
        }
    }
}
