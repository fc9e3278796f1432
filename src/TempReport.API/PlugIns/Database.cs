/*
 * Keeps the program's stored data in static in-memory dictionaries guarded by one lock: per-node
 * key/value pairs, log pages per node and log id kept in page order, string parameters and export
 * counters under slash-joined keys, and the list of gateways. Every public method holds the lock
 * for its whole read or write. Key lists and the gateway list come back as new lists, so a caller
 * may enumerate them after the lock is released. Node values are stored as the boxed object given
 * and converted on read, so a value written with one type may be read with another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TempReport.API.PlugIns
{
    /// <summary>
    /// The program's store, held in memory: node values, log pages and their parameters, export counters and the
    /// registered gateways. A value never set reads as null, 0 or false.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// One lock for all five stores, so GetAllNodes, which reads both nodeValues and logs, sees
        /// them at one moment.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Maps serial, then key, to the boxed value given: a string, long, bool or DateTime?.
        /// </summary>
        private static Dictionary<int, Dictionary<string, object>> nodeValues = new Dictionary<int, Dictionary<string, object>>();
        /// <summary>
        /// Maps serial, then log id, then page number to the page bytes. The SortedDictionary keeps
        /// page numbers ascending for _getLogsPages.
        /// </summary>
        private static Dictionary<int, Dictionary<string, SortedDictionary<int, byte[]>>> logs = new Dictionary<int, Dictionary<string, SortedDictionary<int, byte[]>>>();
        /// <summary>
        /// Keys join serial, log id and name with slashes; serial 12, log A and name start give
        /// "12/A/start".
        /// </summary>
        private static Dictionary<string, string> logsParameters = new Dictionary<string, string>();
        /// <summary>
        /// Keys join export, serial, log id and page number with slashes.
        /// </summary>
        private static Dictionary<string, int> exportedValues = new Dictionary<string, int>();
        private static List<GatewayInfo> gateways = new List<GatewayInfo>();

        private static object getNodeObject(int serial, string key)
        {
            lock (locker)
            {
                Dictionary<string, object> values;
                object value;
                if (nodeValues.TryGetValue(serial, out values) && values.TryGetValue(key, out value))
                {
                    return value;
                }
                // A serial with no values and a key never set both give null.
                return null;
            }
        }

        private static void setNodeObject(int serial, string key, object value)
        {
            lock (locker)
            {
                // Creates the serial's dictionary on first write. The indexer then adds or
                // overwrites the key, so a second write of the same key replaces the first.
                if (!nodeValues.ContainsKey(serial))
                {
                    nodeValues[serial] = new Dictionary<string, object>();
                }
                nodeValues[serial][key] = value;
            }
        }

        public static string getNodeValue(int serial, string key)
        {
            object value = getNodeObject(serial, key);
            // Any stored type becomes text with the invariant culture; a long 1500 gives "1500"
            // and a bool true gives "True".
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static long getNodeLongValue(int serial, string key)
        {
            object value = getNodeObject(serial, key);
            // A stored string is parsed, so "42" reads as 42 and a non-numeric string throws
            // FormatException. A stored bool reads as 1 or 0.
            return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static bool getNodeBoolValue(int serial, string key)
        {
            object value = getNodeObject(serial, key);
            // A stored string must be "True" or "False" (any letter case) or conversion throws. A
            // stored long is true when it is nonzero.
            return value == null ? false : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public static DateTime? getNodeDateValue(int serial, string key)
        {
            // Only a stored DateTime comes back. A string, long or bool under the key gives null
            // here instead of being converted.
            return getNodeObject(serial, key) as DateTime?;
        }

        public static void setNodeValue(int serial, string key, string value)
        {
            setNodeObject(serial, key, value);
        }

        public static void setNodeValue(int serial, string key, long value)
        {
            setNodeObject(serial, key, value);
        }

        public static void setNodeValue(int serial, string key, bool value)
        {
            setNodeObject(serial, key, value);
        }

        public static void setNodeValue(int serial, string key, DateTime? value)
        {
            // A null DateTime? is stored as null, which every getter treats like a key never set.
            setNodeObject(serial, key, value);
        }

        /// <summary>
        /// Serial numbers of every node that has values or logs
        /// </summary>
        public static List<int> GetAllNodes()
        {
            lock (locker)
            {
                // Union drops serials found in both stores, and OrderBy sorts ascending; values
                // for 7 and 3 plus logs for 3 and 5 give [3, 5, 7].
                return nodeValues.Keys.Union(logs.Keys).OrderBy(s => s).ToList();
            }
        }

        /// <summary>
        /// Stores log pages: the i-th page belongs to the i-th serial and log id
        /// </summary>
        public static void setPages(List<int> serialNumbers, List<string> logIds, List<int> pageNumbers, List<byte[]> pages)
        {
            lock (locker)
            {
                // The four lists are read in parallel by index up to pages.Count, so each of the
                // other three must hold at least that many entries or indexing throws
                // ArgumentOutOfRangeException. A page stored again under the same serial, log id
                // and number replaces the earlier one.
                for (int i = 0; i < pages.Count; i++)
                {
                    if (!logs.ContainsKey(serialNumbers[i]))
                    {
                        logs[serialNumbers[i]] = new Dictionary<string, SortedDictionary<int, byte[]>>();
                    }
                    if (!logs[serialNumbers[i]].ContainsKey(logIds[i]))
                    {
                        logs[serialNumbers[i]][logIds[i]] = new SortedDictionary<int, byte[]>();
                    }
                    logs[serialNumbers[i]][logIds[i]][pageNumbers[i]] = pages[i];
                }
            }
        }

        public static byte[] getPage(int serial, string logId, int pageNumber)
        {
            lock (locker)
            {
                // A serial or log id never stored gives null pages, which yields null just as a
                // missing page number does.
                SortedDictionary<int, byte[]> pages = getLogPages(serial, logId);
                byte[] page;
                return pages != null && pages.TryGetValue(pageNumber, out page) ? page : null;
            }
        }

        public static IEnumerable<string> _getLogs(int serial)
        {
            lock (locker)
            {
                // ToList copies the log ids while the lock is held, so the caller can enumerate
                // them after it is released even if setPages adds a log.
                return logs.ContainsKey(serial) ? logs[serial].Keys.ToList() : new List<string>();
            }
        }

        public static IEnumerable<int> _getLogsPages(int serial, string logId)
        {
            lock (locker)
            {
                SortedDictionary<int, byte[]> pages = getLogPages(serial, logId);
                // Page numbers come back ascending because the store is a SortedDictionary.
                return pages != null ? pages.Keys.ToList() : new List<int>();
            }
        }

        public static bool isLogExist(int serial, string logId)
        {
            lock (locker)
            {
                // A log exists once setPages has stored at least one page for it. Parameters set
                // with setLogsParameter alone do not create it.
                return getLogPages(serial, logId) != null;
            }
        }

        /// <summary>
        /// Takes no lock of its own; each caller already holds locker.
        /// </summary>
        private static SortedDictionary<int, byte[]> getLogPages(int serial, string logId)
        {
            Dictionary<string, SortedDictionary<int, byte[]>> nodeLogs;
            SortedDictionary<int, byte[]> pages;
            if (logs.TryGetValue(serial, out nodeLogs) && nodeLogs.TryGetValue(logId, out pages))
            {
                return pages;
            }
            return null;
        }

        public static string getLogsParameter(int serial, string logId, string name, string defaultValue = null)
        {
            lock (locker)
            {
                string value;
                // defaultValue is returned only for a key never set. A parameter set to null reads
                // back as null.
                return logsParameters.TryGetValue(serial + "/" + logId + "/" + name, out value) ? value : defaultValue;
            }
        }

        public static void setLogsParameter(int serial, string logId, string name, string value)
        {
            lock (locker)
            {
                logsParameters[serial + "/" + logId + "/" + name] = value;
            }
        }

        /// <summary>
        /// How many measurements of a page an export has already processed
        /// </summary>
        public static int getLogPageExportedValue(string export, int serial, string logId, int pageNumber)
        {
            lock (locker)
            {
                int value;
                // 0 is the count for a page that this export has not yet touched.
                return exportedValues.TryGetValue(export + "/" + serial + "/" + logId + "/" + pageNumber, out value) ? value : 0;
            }
        }

        public static void setLogPageExportedValue(string export, int serial, string logId, int pageNumber, int value)
        {
            lock (locker)
            {
                exportedValues[export + "/" + serial + "/" + logId + "/" + pageNumber] = value;
            }
        }

        public static IEnumerable<GatewayInfo> getGateways()
        {
            lock (locker)
            {
                // The list is a copy, but it holds the same GatewayInfo objects, so changing one
                // of them changes the stored entry.
                return gateways.ToList();
            }
        }

        /// <summary>
        /// Registers a gateway, or replaces the one with the same MAC
        /// </summary>
        public static void setGateway(GatewayInfo gateway)
        {
            lock (locker)
            {
                // MACs match by exact, case-sensitive string equality. Removing before adding
                // keeps one entry per MAC and puts the new entry last.
                gateways.RemoveAll(g => g.MAC == gateway.MAC);
                gateways.Add(gateway);
            }
        }
    }
}
