/*
 * Each RFNode stands for one radio logger, keyed by SerialNumber, and almost every property reads
 * or writes one named value for that serial in the plug-in Database, so two instances with the
 * same serial share stored data. The instance itself holds only the lazily loaded Status, the Logs
 * collection and TXPower. The batch methods build a request and pass it to runBatch, which adds
 * the routing, retry and security fields, sends it through Gateway and writes each field of the
 * answer back into the stored values: type, revisions, permissions, status, alarm flags, log
 * counters and timestamps. syncLogBatch first works out which pages of the current mission are
 * missing from the database and records them in Gateway's shared per-serial tables under a lock,
 * then runs the download batch, optionally with a thread that reports progress from those tables.
 * Derived values such as Warning, WarningIcon and SensorsStatus are worked out again from stored
 * values on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Classes;
using System.IO;
using TempReport;
using TempReport.API;
using TempReport.API.PlugIns;
using System.Threading;

namespace TempReportCore
{
    /// <summary>
    /// Properties mostly have no backing fields, so reading one costs a database call and always
    /// returns what was last stored for SerialNumber, whichever instance stored it.
    /// </summary>
    public class RFNode : ICloneable
    {
        #region FilderTypeES
        /// <summary>
        /// Deserialized node status; it only means something while isStatusLoaded is true.
        /// </summary>
        private GetNodeStatusAnswer _Status;
        /// <summary>
        /// Set on the first Status read and on every Status write, and nothing in this class clears
        /// it, so a Status stored later by another instance for the same serial is not seen here.
        /// </summary>
        private bool isStatusLoaded;
        private static object wasContactSupportBoxShown;

        /// <summary>
        /// Handed to the syncLogBatch progress callback: TotalPages is the initial count from
        /// Gateway's table and CurrentPage is how many of those have gone, e.g. 40 initial and 30
        /// remaining gives CurrentPage 10, TotalPages 40.
        /// </summary>
        public class ProgressCallbackResult
        {
            public ProgressCallbackResult(int currentPage, int totalPages)
            {
                this.CurrentPage = currentPage;
                this.TotalPages = totalPages;
            }

            public int CurrentPage;
            public int TotalPages;
        }

        /// <summary>
        /// One downloaded log of a node; logID is the mission start time in the ddMMyyyyHHmmss
        /// form, the same string syncLogBatch builds from MissionTimeStamp to find stored pages.
        /// </summary>
        public class Log
        {
            int serialNumber;
            string logID;

            public Log(int serialNumber, string logID)
            {
                this.serialNumber = serialNumber;
                this.logID = logID;
            }

            /// <summary>
            /// Reformats the parsed start time as day/month/year and 24-hour time, so it throws
            /// whenever StartDate does.
            /// </summary>
            public string MissionStartDate
            {
                get
                {
                    return StartDate.ToString("dd/MM/yyyy HH:mm:ss");
                }
            }


            public string LastMeasurement
            {
                get
                {
                    // Read again from the database on every access; the log keeps nothing but its
                    // serial and ID.
                    return TempReport.API.PlugIns.Database.getLogsParameter(serialNumber, LogID, "LastMeasurement", string.Empty);
                }
            }

            public string Location
            {
                get
                {
                    return TempReport.API.PlugIns.Database.getLogsParameter(serialNumber, LogID, "Location", string.Empty);
                }
            }

            public string LogID
            {
                get
                {
                    return logID;
                }
            }

            public DateTime StartDate
            {
                get
                {
                    // ParseExact needs exactly this 14-digit pattern and throws FormatException
                    // for any other ID; the null provider means current-culture format info is
                    // used.
                    return DateTime.ParseExact(logID, "ddMMyyyyHHmmss", null);
                }
            }



            public IEnumerable<int> Pages
            {
                get
                {
                    // Page numbers stored for this log, looked up by serial and the raw logID
                    // string.
                    return TempReport.API.PlugIns.Database._getLogsPages(serialNumber, this.logID);

                }
            }
        }

        /// <summary>
        /// Live view of a node's stored logs: it caches nothing, so each foreach asks the database
        /// again and sees logs added since.
        /// </summary>
        public class LogCollection : IEnumerable<Log>
        {

            int serialNumber;
            public LogCollection(int serialNumber)
            {
                this.serialNumber = serialNumber;
            }

            /// <summary>
            /// Asks the database directly, without enumerating every log.
            /// </summary>
            public bool Contains(string logId)
            {
                return TempReport.API.PlugIns.Database.isLogExist(serialNumber, logId);
            }

            #region IEnumerable<Log> Members

            public IEnumerator<Log> GetEnumerator()
            {
                // Because of yield, the database is queried only once iteration starts, and a new
                // Log is made for every ID each time.
                foreach (string id in TempReport.API.PlugIns.Database._getLogs(serialNumber))
                {
                    yield return new Log(serialNumber, id);
                }
            }

            #endregion

            #region IEnumerable Members

            IEnumerator IEnumerable.GetEnumerator()
            {
                // The non-generic enumerator just forwards to the generic one.
                return this.GetEnumerator();
            }

            #endregion
        }

        /// <summary>
        /// The key for every database read and write in this class; changing it retargets the
        /// stored properties, but not a Status already cached or a Logs collection already made.
        /// </summary>
        public int SerialNumber { get; set; }

		public long SoftwareRevision
		{
			get
			{
				// Stored as a long; IsAccessControlSupported and RetrieveSystemPage compare it
				// with revision thresholds, and runBatch fills it from the answer's
				// Revision.ToInt().
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "SoftwareRevision");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "SoftwareRevision", value);
			}
		}

		/// <summary>
		/// Permissions in the Home Domain
		/// </summary>
		public Permissions HomeDomainPermission
		{
			get
			{
				// Stored as a long: the getter narrows through int before the enum cast and the
				// setter widens back; runBatch overwrites it only when the answer carries the
				// matching read-back field.
				return (Permissions)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "HomeDomainPermission");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "HomeDomainPermission", (long)value);
			}
		}

		/// <summary>
		/// Permissions outside the Home Domain
		/// </summary>
		public Permissions AlienDomainPermission
		{
			get
			{
				return (Permissions)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "AlienDomainPermission");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "AlienDomainPermission", (long)value);
			}
		}

		/// <summary>
		/// Rem for Password0
		/// </summary>
		public string Password0Comment{get{return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Password0Comment");}set{TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password0Comment", value);}}
        /// <summary>
		/// Rem for Password1
		/// </summary>
        public string Password1Comment { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Password1Comment"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password1Comment", value); } }
        /// <summary>
		/// Rem for Password2
		/// </summary>
        public string Password2Comment { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Password2Comment"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password2Comment", value); } }
        /// <summary>
		/// Rem for Password3
		/// </summary>
        public string Password3Comment { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Password3Comment"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password3Comment", value); } }

        /// <summary>
		/// Read Permissions of Password0
		/// </summary>
        public Permissions Password0Permission
        {
            get
            {
                // The four password permission properties are written by runBatch only when the
                // answer holds the matching _RD field, so a value from an older synchronization
                // stays if the field is absent.
                return (Permissions)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Password0Permission");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password0Permission", (long)value);
            }
        }
        /// <summary>
		/// Read Permissions of Password1
		/// </summary>
        public Permissions Password1Permission
        {
            get
            {
                return (Permissions)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Password1Permission");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password1Permission", (long)value);
            }
        }
        /// <summary>
		/// Read Permissions of Password2
		/// </summary>
        public Permissions Password2Permission
        {
            get
            {
                return (Permissions)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Password2Permission");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password2Permission", (long)value);
            }
        }
        /// <summary>
		/// Read Permissions of Password3
		/// </summary>
        public Permissions Password3Permission
        {
            get
            {
                return (Permissions)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Password3Permission");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Password3Permission", (long)value);
            }
        }

		public long HardwareRevision
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "HardwareRevision");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "HardwareRevision", value);
			}
		}

		public long BootloaderRevision
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "BootloaderRevision");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "BootloaderRevision", value);
			}
		}
		
		public RFNodeType Type
		{
			get
			{
				// The constructor replaces a stored Unknown with the default logger type, and
				// every runBatch overwrites this with the type the node reports.
				return (RFNodeType)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Type");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Type", (long)value);
			}
		}

		/// <summary>
		/// Defines if the measured from the Node temperature are in Pt-100 system, otherwise in Lin-5
		/// </summary>
		/// <returns></returns>
		public bool IsPt100()
		{
			// True only for the two node types listed; every other type, Unknown included, counts
			// as the non-Pt-100 system.
			switch(this.Type)
			{
				// only WEC-02P/Q comes in PT-100 care, others - in simple Lin-5
				case RFNodeType.Logger_WEC_02_P:
				case RFNodeType.Logger_WEC_02_Q:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Node's Battery state: Good or Bad.
		/// Read from Node in last Synchronize and stored in Node Database.
		/// </summary>
		public BatteryImpedance? BatteryState
		{
			get
			{
				// A missing or empty stored value means the battery state is unknown and gives
				// null; anything else must be a decimal integer, or int.Parse throws
				// FormatException.
				string batteryStateValue = TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "BatteryState");
				if (String.IsNullOrEmpty(batteryStateValue))
                    return null;

                return (BatteryImpedance)int.Parse(batteryStateValue);
			}
			set
			{
				// Null is stored as a null string and a value as its integer in decimal, which is
				// what the getter parses back.
				if (value.HasValue == false)
					TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "BatteryState", (string)null);
				else
					TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "BatteryState", ((int)(value.Value)).ToString());
			}
		}

        public bool IsAnyWarningExist
        {
            get
            {
                // Same as asking whether Warning is non-empty, so an age-based warning from
                // Updated also counts even when no text is stored.
                if (this.Warning == null)
                    return false;
                else
                    if (this.Warning.Length == 0)
                        return false;
					else
						return true;
            }

        }

		public string SensorsStatus
		{
			get
			{
				// Builds "n:value" entries for active sensors only, joined by single spaces with
				// no leading space, e.g. sensors 1 and 3 active with values 20.5 and -3.1 give
				// "1:20.5 3:-3.1"; with no Status or no active sensor the result is empty.
				if (Status == null)
				{
					return "";
				}
				else
				{
					string res = "";
					if (Status.Sensor1.isActive)
					{
						if (res.Length > 0)
						{
							res += " ";
						}

						res += "1:" + Status.Sensor1.FormatedValue;
					}

					if (Status.Sensor2.isActive)
					{
						if (res.Length > 0)
						{
							res += " ";
						}
						res += "2:" + Status.Sensor2.FormatedValue;
					}

					if (Status.Sensor3.isActive)
					{
						if (res.Length > 0)
						{
							res += " ";
						}

						res += "3:" + Status.Sensor3.FormatedValue;
					}
					return res;
				}
			}
        }

        public string SensorsStatus1
        {
            get
            {
                // Value of one sensor, or an empty string when there is no Status or that sensor
                // is inactive; runBatch copies these into CurrentValues1 to CurrentValues3.
                if (Status == null)
                {
                    return "";
                }
                else
                {
                    if (!Status.Sensor1.isActive)
                        return "";

                    return Status.Sensor1.FormatedValue;
                }
            }
        }
        public string SensorsStatus2
        {
            get
            {
                if (Status == null)
                {
                    return "";
                }
                else
                {

                    if (!Status.Sensor2.isActive)
                        return "";

                    return Status.Sensor2.FormatedValue;
                }
            }
        }
        public string SensorsStatus3
        {
            get
            {
                if (Status == null)
                {
                    return "";
                }
                else
                {
                    if (!Status.Sensor3.isActive)
                        return "";

                    return Status.Sensor3.FormatedValue;
                }
            }
        }




        public AlarmTasks AlarmTask
		{
			get
			{
				// Kept as the struct's ToString() text and parsed back with
				// SerializedStuct.fromString, so those two formats have to match.
				return SerializedStuct.fromString<AlarmTasks>(TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "AlarmTask"));
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "AlarmTask", value.ToString());
			}
        }

        public string MissionComment
        {
            get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "MissionComment"); }
            set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "MissionComment", value); }
        }

        /// <summary>
        /// Cached value, from last synchronization with Node
        /// </summary>
		public bool IsAlarm1Triggered
		{
			get
			{
				// Set by runBatch from bit 0x10 of the node's LogStat (alarm 2 uses bit 0x20), so
				// it reflects the last successful synchronization, not the live node.
				return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsAlarm1Triggered");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsAlarm1Triggered", value);
			}
		}

        /// <summary>
        /// Cached value, from last synchronization with Node
        /// </summary>
        public bool IsAlarm2Triggered
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsAlarm2Triggered");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsAlarm2Triggered", value);
            }
        }
        /// <summary>
        /// Cached value, from last synchronization with Node
        /// </summary>
        public bool IsAlarmExist
        {
            get
            {
                // True when either stored alarm flag is set; each flag is a separate database
                // read.
                if (this.IsAlarm1Triggered == true)
                    return true;
                else
                    if (this.IsAlarm2Triggered == true)
                    return true;
                else
                    return false;
            }
		}

        /// <summary>
        /// Icon resource name picked from the stored alarm flag.
        /// </summary>
        public string Alarm1Icon
        {
            get
            {
                if (this.IsAlarm1Triggered == true)
                    return "alarm1_gif";
                else
                    return "alarm1_disabled";
            }
		}

        public string Alarm2Icon
        {
            get
            {
                if (this.IsAlarm2Triggered == true)
                    return "alarm1_gif";
                else
                    return "alarm1_disabled";
            }
        }

        public string WarningIcon
        {
            get
            {
                // An alarm outranks a warning: alarm icon if either flag is set, warning icon if
                // Warning is non-empty, otherwise null, which callers must handle.
                if (this.IsAlarm1Triggered == true)
                    return "alarm_small";

                if (this.IsAlarm2Triggered == true)
                    return "alarm_small";


                if (!String.IsNullOrEmpty(this.Warning))
                    return "warning_small";

                return null;
            }
        }



        /// <summary>
        /// Backing store for the Warning setter; runBatch clears it on success and stores the
        /// failure text on a timeout.
        /// </summary>
        public string CachedWarning
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "CachedWarning");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "CachedWarning", value);
            }
        }

        public string Warning
        {
            get
            {
                // Stored text always wins; the age message is only built when nothing is stored.
                if (!String.IsNullOrEmpty(CachedWarning))
                    return CachedWarning;

                // No Updated value means no age warning, and the getter returns null.
                if (this.Updated.HasValue)
                {

                    // The cast truncates whole hours: 30.7 hours gives "30 hours", while 24.9
                    // hours truncates to 24 and gives no warning because only more than 24 counts;
                    // more than 87600 hours gives the never-updated text, and a future Updated
                    // gives a negative count and no warning.
                    int hours = (int)(DateTime.Now - this.Updated.Value).TotalHours;
                    if (hours > 87600)
                    {
                        return "The data were never updated.";
                    }
                    else
                        if (hours > 24)
                        {
                            return "The data have not been updated for " + hours + " hours.";
                        }
                }

                return null;
            }

            set
            {
                // Setting null clears the stored text, so the age-based message can show again on
                // the next read.
                this.CachedWarning = value;
            }
        }

        /// <summary>
        /// Kept only in this instance, not in the database: it starts at Low for each new RFNode,
        /// runBatch copies it into RFPower, and it is passed by ref to the Gateway and password
        /// calls, which may change it.
        /// </summary>
        public Range TXPower = Range.Low;


        /// <summary>
        /// NewLogger is identifed by setting up LoggerID as 000xxx, where xxx is logger's ID. This is to make the pre-commissioned logger
        /// distinguisable from the non-commissioned
        /// </summary>
        public bool isNew
        {
            // True when any bit of the third byte (bits 16 to 23) of SerialNumber is set, e.g.
            // 0x00010005 gives true and 0x00000005 gives false.
            get
            {
                if ((this.SerialNumber & 0x00FF0000) != 0)
                    return true;
                else
                    return false;
            }
        }



        /// <summary>
        /// Creating an instance for a serial with no stored Type writes the default type to the
        /// database, so construction is not read-only.
        /// </summary>
        public RFNode(int nodeSerialID)
        {
            SerialNumber = nodeSerialID;

            // For backward compatibility, if the Node has no Type, the we consider its Type as "WEC-01"
			if (this.Type == RFNodeType.Unknown)
			{
                this.Type = RFNodeType.LoggerWEC_01;
			}
		}

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the cached Status object and Logs
        /// collection, takes its own copy of TXPower and isStatusLoaded, and uses the same stored
        /// values because it has the same SerialNumber.
        /// </summary>
        public RFNode Clone()
        {
            return (RFNode)this.MemberwiseClone();
        }

        #endregion


        public int MemoryUsedPercents
		{
			get
			{
				// Bytes as a percentage of 125256, truncated and capped at 100; e.g. 300 logged
				// pages give Bytes 77056 in runBatch, which is 61 percent.
				int res = (int)(Bytes / 125256f * 100f);
				if (res > 100)
					res = 100;
				return res;
			}
		}

		/// <summary>
		/// returns overall size of stored Logs (but not more than 125256 bytes, if NOR FLASH is used instead of NAND)
		/// </summary>
		public long Bytes
		{
			get
			{
				// Written by runBatch as (LoggedPages + 1) * 256, or 0 when all four log counters
				// are zero.
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Bytes");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Bytes", value);
			}
		}



		public int LoggedPages
		{
			get
			{
                // Zero when no Status has ever been stored; runBatch reads this right after
                // setting the new Status.
                if (Status == null)
                    return 0;
				return Status.Pages;
			}
		}

        public long BatteryLogCount
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "BatteryLogCount");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "BatteryLogCount", value);
            }
        }

		public long Sensor1LogCount
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Sensor1LogCount");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Sensor1LogCount", value);
			}
		}

		public long Sensor2LogCount
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Sensor2LogCount");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Sensor2LogCount", value);
			}
		}

		public long Sensor3LogCount
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Sensor3LogCount");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Sensor3LogCount", value);
			}
		}

		public WrapAroundState IsWrapAroundEnabled
		{
			get
			{
				// runBatch stores the top two bits of LogStat here, shifted down to 0 to 3.
				return (WrapAroundState)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "IsWrapAroundEnabled");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsWrapAroundEnabled", (long)value);
			}
		}


		public MeasurementPeriod Sensor1MeasurementPeriod
		{
			get
			{
				return (MeasurementPeriod)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Sensor1MeasurementPeriod");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Sensor1MeasurementPeriod", (long)value);
			}
		}

		public MeasurementPeriod Sensor2MeasurementPeriod
		{
			get
			{
				return (MeasurementPeriod)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Sensor2MeasurementPeriod");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Sensor2MeasurementPeriod", (long)value);
			}
		}

		public MeasurementPeriod Sensor3MeasurementPeriod
		{
			get
			{
				return (MeasurementPeriod)(int)TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "Sensor3MeasurementPeriod");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Sensor3MeasurementPeriod", (long)value);
			}
		}

		/// <summary>
		/// List of active sensors
		/// </summary>
		public string CurrentValues
		{
			// runBatch copies SensorsStatus here after each synchronization, so readers get the
			// last text without deserializing Status.
			get
			{
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "CurrentValues");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "CurrentValues", value);
			}
		}

		/// <summary>
		/// Current value of Probe #1. Or empty string if no sensor is attached.
		/// </summary>
		public string CurrentValues1
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "CurrentValues1");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "CurrentValues1", value);
			}
		}

		/// <summary>
		/// Current value of Probe #2. Or empty string if no sensor is attached.
		/// </summary>
		public string CurrentValues2
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "CurrentValues2");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "CurrentValues2", value);
			}
		}

		/// <summary>
		/// Current value of Probe #3. Or empty string if no sensor is attached.
		/// </summary>
		public string CurrentValues3
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "CurrentValues3");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "CurrentValues3", value);
			}
		}

		public DateTime? Updated
		{
			get
			{
				// Stored under the key "Updated_New"; runBatch sets it to local DateTime.Now on
				// success, and Warning measures the data's age from it.
				return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "Updated_New");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Updated_New", value);
			}
		}


		/// <summary>
		/// Time when last Logging Mission was started
		/// </summary>
		public DateTime? MissionTimeStamp
		{
			get
			{
				// syncLogBatch sends this as the last known mission and formats it as
				// ddMMyyyyHHmmss to find the mission's stored pages.
				return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "MissionTimeStamp");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "MissionTimeStamp", value);
			}
		}

		

		public DateTime? CachedInfoTimestampBatch
		{
			get
			{
				// runBatch sends this back as the request's InfoTimeStamp and replaces it with the
				// info timestamp from the answer.
				return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "CachedInfoTimestampBatch");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "CachedInfoTimestampBatch", value);
			}
		}

	    public DateTime? SecurityTimestampBatch
        {
			get
            {
				// Sent as the request's SecurityTimeStamp and replaced from the answer's
				// FLD_ACS_TIMESTAMP on every successful runBatch.
				return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "SecurityTimestampBatch");
			}

			set
            {
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "SecurityTimestampBatch", value);
			}
		}

		/// <summary>
		/// Location comment
		/// </summary>
		public string Location
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Location");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Location", value);
			}
		}

		public DateTime? SecurityTimeStamp
		{
			get
			{
				// Set from the answer only when the model supports access control and the answer
				// carries FLD_ACS_TIMESTAMP.
				return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "SecurityTimeStamp");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "SecurityTimeStamp", value);
			}
		}
		
		public long LowBatteryState
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "LowBatteryState");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "LowBatteryState", value);
			}
		}

		/// <summary>
		/// Cached value of Logger decription pool, read from Node in last synchronization
		/// </summary>
		public GetNodeStatusAnswer Status
		{
			get
			{
                // Loaded from the database once and then served from the cache until the setter
                // runs.
                if (this.isStatusLoaded)
                {
                    return this._Status;
                }
                else
                {
                    string statusStr = TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Status");
                    this._Status = SerializedStuct.fromString<GetNodeStatusAnswer>(statusStr);
                    this.isStatusLoaded = true;

                    return this._Status;
                }
			}

			set
			{
                this._Status = value;
                this.isStatusLoaded = true;
                // The value is stored by its ToString() text, so a null Status makes this line
                // throw NullReferenceException.
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Status", this._Status.ToString());
			}
		}

		/// <summary>
		/// If any logs has been downloaded and exists
		/// </summary>
		public bool IsLogExist
		{
			get
			{
				// runBatch sets Bytes to zero when all four log counters are zero, and that is
				// what makes this false.
				return this.Bytes != 0;
			}
		}

		public bool IsRunning
		{
			get
			{
				// runBatch sets it true when the low two bits of LogStat are not 00, which covers
				// delayed start and full as well as logging.
				return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsRunning");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsRunning", value);
			}
		}

		public string CachedInfoTimeStamp
		{
			get
			{
				// The key string must stay exactly as written, character for character, or stored
				// values will no longer be found.
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "СachedInfoTimeStamp");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "СachedInfoTimeStamp", value);
			}
		}

		public string RunningStatus
		{
			get
			{
				// One of the four texts runBatch picks from the low two bits of LogStat.
				return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "RunningStatus");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "RunningStatus", value);
			}
        }

        /// <summary>
        /// Reads four bytes at offset 0 of the node's owner-user text block and returns them as an
        /// unsigned domain value; power may be changed by the send because it is passed by ref.
        /// </summary>
        public static uint readDomain(AccessControl.Password access, int serial, ref Classes.Range power)
        {
            ReadNodeTextUDBRequest readNodeTextUDB = new ReadNodeTextUDBRequest();
            readNodeTextUDB.Group = 0;
            readNodeTextUDB.NodeSerialID = serial;
            readNodeTextUDB.TextUDBNo = TextUDBNo.OwnerUserID;
            readNodeTextUDB.Offset = 0;
            readNodeTextUDB.Cnt = 4;
            ReadNodeTextUDBAnswer answer = Gateway.sendMessageToNode(access, serial, ref power, readNodeTextUDB);
            // Any answer length but 4 stops here with an exception rather than decoding a partial
            // value.
            if (answer.Dat.Length != 4)
                throw new Exception("Wrong domain data.");
            return (uint)DataLog.extractInt4(answer.Dat, 0);
        }

        /// <summary>
        /// Uses the same request type as refreshBatch; only batch number 2 tells the node what to
        /// do.
        /// </summary>
        public void stopLoggerBatch(AccessControl.Password access)
        {
            RefreshBatchRequest stopRequest = new RefreshBatchRequest();
            runBatch(stopRequest, access, 2, false);
        }

        /// <summary>
        /// Same request type as refresh; batch number 3 selects the operation.
        /// </summary>
        public void clearAlarmsBatch(AccessControl.Password access)
        {
            RefreshBatchRequest clearRequest = new RefreshBatchRequest();
            runBatch(clearRequest, access, 3, false);
        }

        /// <summary>
        /// Batch 9, sent through runBatch, which stores the returned permissions.
        /// </summary>
        public void readSecurityBatch(AccessControl.Password access)
        {
            ReadSecurityBatchRequest securityRequest = new ReadSecurityBatchRequest();
            runBatch(securityRequest, access, 9, false);
        }

        /// <summary>
        /// forceRefreshEverething makes runBatch send the fixed early timestamps instead of the
        /// stored ones.
        /// </summary>
        public void refreshBatch(AccessControl.Password access, bool forceRefreshEverething)
        {
            RefreshBatchRequest refreshRequest = new RefreshBatchRequest();
            runBatch(refreshRequest, access, 1, forceRefreshEverething);
        }

        /// <summary>
        /// Writes only the Home Domain to the Node
        /// </summary>
        public void writeSecurityBatch(AccessControl.Password access, uint Domain)
        {
            WriteSecurityBatchRequest securityRequest = new WriteSecurityBatchRequest();
            securityRequest.Mask = 0x01;
            securityRequest.Domain = Domain;
            runBatch(securityRequest, access, 10, false);
        }

        /// <summary>
        /// Writes the Home Domain, domain permissions and every existing password with its permissions and comment.
        /// Comments are cut to 31 characters.
        /// </summary>
        public void writeSecurityBatch(AccessControl.Password access, uint Domain, Permissions homeDomainPermissions, Permissions alienDomainPermissions, bool isPassword0Exists, uint password0, Permissions password0Permissions, string password0Comment, bool isPassword1Exists, uint password1, Permissions password1Permissions, string password1Comment, bool isPassword2Exists, uint password2, Permissions password2Permissions, string password2Comment, bool isPassword3Exists, uint password3, Permissions password3Permissions, string password3Comment)
        {
            WriteSecurityBatchRequest securityRequest = new WriteSecurityBatchRequest();
            // Mask 0x07 covers the domain and both domain permission fields, and each existing
            // password adds its own bit: e.g. passwords 0 and 2 give 0x07 | 0x10 | 0x40 = 0x57.
            securityRequest.Mask = 0x07;
            securityRequest.Domain = Domain;
            securityRequest.DomainAccessRights = homeDomainPermissions;
            securityRequest.AlienDomainAccessRights = alienDomainPermissions;

            if (isPassword0Exists)
            {
                // When a password's flag is set, its comment must not be null, or the Length check
                // throws NullReferenceException.
                securityRequest.Mask |= 0x10;
                securityRequest.Password0 = password0;
                securityRequest.Password0AccessRights = password0Permissions;
                // The cut counts UTF-16 characters before UTF-8 encoding, so a 31-character
                // comment of two-byte characters still becomes 62 bytes.
                if (password0Comment.Length > 31)
                    password0Comment = password0Comment.Substring(0, 31);
                securityRequest.Password0Comment = Encoding.UTF8.GetBytes(password0Comment);
            }

            if (isPassword1Exists)
            {
                securityRequest.Mask |= 0x20;
                securityRequest.Password1 = password1;
                securityRequest.Password1AccessRights = password1Permissions;
                if (password1Comment.Length > 31)
                    password1Comment = password1Comment.Substring(0, 31);
                securityRequest.Password1Comment = Encoding.UTF8.GetBytes(password1Comment);
            }

            if (isPassword2Exists)
            {
                securityRequest.Mask |= 0x40;
                securityRequest.Password2 = password2;
                securityRequest.Password2AccessRights = password2Permissions;
                if (password2Comment.Length > 31)
                    password2Comment = password2Comment.Substring(0, 31);
                securityRequest.Password2Comment = Encoding.UTF8.GetBytes(password2Comment);
            }

            if (isPassword3Exists)
            {
                securityRequest.Mask |= 0x80;
                securityRequest.Password3 = password3;
                securityRequest.Password3AccessRights = password3Permissions;
                if (password3Comment.Length > 31)
                    password3Comment = password3Comment.Substring(0, 31);
                securityRequest.Password3Comment = Encoding.UTF8.GetBytes(password3Comment);
            }

            runBatch(securityRequest, access, 10, false);
        }

        /// <summary>
        /// Location and MissionComment are encoded in full with no length cut, must not be null,
        /// and are not written to this node's stored Location or MissionComment.
        /// </summary>
        public void startLoggerBatch(AccessControl.Password access, LoggerTask Task, string Location, string MissionComment)
        {
            StartLoggerBatchRequest startRequest = new StartLoggerBatchRequest();
            startRequest.MissionTimeStamp = Task.MissionTimeStamp;
            startRequest.Sensor1Interval = Task.Sensor1MeasurementPeriod;
            startRequest.Sensor2Interval = Task.Sensor2MeasurementPeriod;
            startRequest.Sensor3Interval = Task.Sensor3MeasurementPeriod;
            startRequest.Location = Encoding.UTF8.GetBytes(Location);
            startRequest.MissionComment = Encoding.UTF8.GetBytes(MissionComment);

            // batch 5 starts a wrap-around mission, batch 6 a regular one
            byte batchNumber = (Task.isWrapAroundEnabled == WrapAroundState.Enabled) ? (byte)5 : (byte)6;
            // Each start request goes through runBatch, so the stored status is refreshed from the
            // answer straight after the start.
            runBatch(startRequest, access, batchNumber, false);
        }

        /// <summary>
        /// Batch 8; DatalogTask goes to the node as the raw byte given.
        /// </summary>
        public void setReportBatch(AccessControl.Password access, MeasurementPeriod ReportTask, byte DatalogTask)
        {
            SetReportBatchRequest reportRequest = new SetReportBatchRequest();
            reportRequest.ReportTask = ReportTask;
            reportRequest.DatalogTask = DatalogTask;
            runBatch(reportRequest, access, 8, false);
        }

        /// <summary>
        /// Batch 7; the stored AlarmTask property is not changed here.
        /// </summary>
        public void setAlarmTaskBatch(AccessControl.Password access, AlarmTasks task)
        {
            SetAlarmBatchRequest alarmRequest = new SetAlarmBatchRequest();
            alarmRequest.Task = task;
            runBatch(alarmRequest, access, 7, false);
        }

        /// <summary>
        /// Обрабатывает содержимое пакета batch пришедшего из сети для данного логгера.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="access"></param>
        public void runBatch(BatchStruct request, AccessControl.Password access, byte BatchNumber, bool forceRefreshEverething)
        {
            // Only TimeoutException is caught and turned into the stored warning; any other
            // exception passes to the caller with Warning unchanged.
            try
            {
                // Fields asked for in the reply; each GetField or IsFieldExist call below reads
                // one of them, so a new read needs its entry added here.
                var fields = new BatchFields[] {
                                             BatchFields.FLD_NODE_TYPE,
                                             BatchFields.FLD_SW_REV         ,
                                             BatchFields.FLD_HW_REV         ,
                                             BatchFields.FLD_BOOT_REV       ,
                                             BatchFields.FLD_RSSI           ,
                                             BatchFields.FLD_BVOLT          ,
                                             BatchFields.FLD_PAGES          ,
                                             BatchFields.FLD_INFO_TIMESTAMP ,
                                             BatchFields.FLD_ACS_TIMESTAMP  ,
                                             BatchFields.FLD_TIME           ,
                                             BatchFields.FLD_LOGSTAT        ,
                                             BatchFields.FLD_RF_REPORTS     ,
                                             BatchFields.FLD_SNS1_VAL       ,
                                             BatchFields.FLD_SNS2_VAL       ,
                                             BatchFields.FLD_SNS3_VAL       ,
                                             BatchFields.FLD_SNS1_DESCR     ,
                                             BatchFields.FLD_SNS2_DESCR     ,
                                             BatchFields.FLD_SNS3_DESCR     ,
                                             BatchFields.FLD_STARTTIME      ,
                                             BatchFields.FLD_SNS1_PER       ,
                                             BatchFields.FLD_SNS2_PER       ,
                                             BatchFields.FLD_SNS3_PER       ,
                                             BatchFields.FLD_BATLOG_CNT     ,
                                             BatchFields.FLD_SNS1LOG_CNT    ,
                                             BatchFields.FLD_SNS2LOG_CNT    ,
                                             BatchFields.FLD_SNS3LOG_CNT    ,
                                             BatchFields.FLD_DOMAIN_AR      ,
                                             BatchFields.FLD_ALIEN_AR       ,
                                             BatchFields.FLD_PASS0_AR       ,
                                             BatchFields.FLD_PASS1_AR       ,
                                             BatchFields.FLD_PASS2_AR       ,
                                             BatchFields.FLD_PASS3_AR       ,
                                             BatchFields.FLD_ORRV_BATT      ,
                                             BatchFields.FLD_DOMAIN_AR_RD   ,
                                             BatchFields.FLD_ALIEN_AR_RD    ,
                                             BatchFields.FLD_PASS0_AR_RD    ,
                                             BatchFields.FLD_PASS1_AR_RD    ,
                                             BatchFields.FLD_PASS2_AR_RD    ,
                                             BatchFields.FLD_PASS3_AR_RD
                                         };

                // The domain entry whose permissions and timestamp are updated later from the
                // answer.
                AccessControl.Password domain = AccessControl.getDomainAccess(AccessControl.ItemType.Logger, this.SerialNumber, AccessControl.Domain);
                // Holds the hashes of the first four stored passwords in order; unused slots stay
                // 0, e.g. two stored passwords give {h1, h2, 0, 0}.
                uint[] passwords = new uint[4];
                int i = 0;
                foreach (AccessControl.Password p in AccessControl.getPasswords(AccessControl.ItemType.Logger, this.SerialNumber))
                {
                    passwords[i] = p.passwordHash;
                    i++;
                    if (i >= 4)
                        break;
                }

                request.Group = 0;
                request.NodeSerialID = this.SerialNumber;
                request.RFPower = this.TXPower;
                request.WakeupDiration = 4;


                // With a null access the domain-or-password fields keep the request's defaults.
                if (access != null)
                {
                    request.DomPass = access.DomPass;
                    request.DomainOrPassword = access.passwordHash;
                }
                request.BatchNumber = BatchNumber;

                // Fixed retry limits sent with every batch.
                request.WkpRtrLim = 42;
                request.NumberOfRetries = 16;

                // Sends the stored info timestamp, or the fixed early UTC time when none is stored
                // or a full refresh is forced; the answer's timestamp is saved back at the end for
                // the next call.
                request.InfoTimeStamp = (this.CachedInfoTimestampBatch.HasValue == false || forceRefreshEverething == true) ? new DateTime(2001, 1, 1, 0, 0, 1, DateTimeKind.Utc) : this.CachedInfoTimestampBatch.Value;

                request.SecurityTimeStamp = (this.SecurityTimestampBatch.HasValue == false || forceRefreshEverething == true) ? new DateTime(2001, 1, 1, 0, 0, 1, DateTimeKind.Utc) : this.SecurityTimestampBatch.Value;

                request.SecurityCheckDomain = domain.passwordHash;


                request.SecurityCheckPassword1 = passwords[0];
                request.SecurityCheckPassword2 = passwords[1];
                request.SecurityCheckPassword3 = passwords[2];
                request.SecurityCheckPassword4 = passwords[3];

                request.NewDateTime = DateTime.Now;
                request.ReplyDescriptors = fields;

                // A null answer is treated as a timeout, so the catch below records the failed
                // synchronization.
                RefreshBatchAnswer answer = Gateway.sendMessage((SerializedStuct)request);
                if (answer == null)
                    throw new TimeoutException();

                // Each value is written to the database as it is read, so an exception partway
                // through leaves the earlier fields updated while Updated and Warning stay as they
                // were.
                this.Type = answer.GetField<RFNodeType>(BatchFields.FLD_NODE_TYPE);
                this.SoftwareRevision = answer.GetField<Revision>(BatchFields.FLD_SW_REV).ToInt();
                this.HardwareRevision = answer.GetField<Revision>(BatchFields.FLD_HW_REV).ToInt();
                this.BootloaderRevision = answer.GetField<Revision>(BatchFields.FLD_BOOT_REV).ToInt();
                // The read-back permission fields only overwrite stored values when the node sent
                // them.
                if (answer.IsFieldExist(BatchFields.FLD_DOMAIN_AR_RD))
                    this.HomeDomainPermission = answer.GetField<Permissions>(BatchFields.FLD_DOMAIN_AR_RD);
                if (answer.IsFieldExist(BatchFields.FLD_ALIEN_AR_RD))
                    this.AlienDomainPermission = answer.GetField<Permissions>(BatchFields.FLD_ALIEN_AR_RD);
                if (answer.IsFieldExist(BatchFields.FLD_PASS0_AR_RD))
                    this.Password0Permission= answer.GetField<Permissions>(BatchFields.FLD_PASS0_AR_RD);
                if (answer.IsFieldExist(BatchFields.FLD_PASS1_AR_RD))
                    this.Password1Permission = answer.GetField<Permissions>(BatchFields.FLD_PASS1_AR_RD);
                if (answer.IsFieldExist(BatchFields.FLD_PASS2_AR_RD))
                    this.Password2Permission = answer.GetField<Permissions>(BatchFields.FLD_PASS2_AR_RD);
                if (answer.IsFieldExist(BatchFields.FLD_PASS3_AR_RD))
                    this.Password3Permission = answer.GetField<Permissions>(BatchFields.FLD_PASS3_AR_RD);
                // Models with access control update the domain and password permissions from the
                // answer; older ones get full domain rights set locally instead.
                if (this.IsAccessControlSupported())
                {
                    if (answer.IsFieldExist(BatchFields.FLD_ACS_TIMESTAMP))
                    {
                        this.SecurityTimeStamp = answer.GetField<DateTime?>(BatchFields.FLD_ACS_TIMESTAMP);
                        if (answer.IsFieldExist(BatchFields.FLD_DOMAIN_AR))
                        {
                            domain.permissions = answer.GetField<Permissions>(BatchFields.FLD_DOMAIN_AR);
                            domain.SecurityTimeStamp = this.SecurityTimeStamp;
                        }

                        // Each stored password is matched by hash to the slot it was sent in and
                        // takes that slot's permission field; a password not among the first four
                        // hashes is left unchanged.
                        foreach (AccessControl.Password p in AccessControl.getPasswords(AccessControl.ItemType.Logger, this.SerialNumber))
                        {
                            if (passwords[0] == p.passwordHash)
                            {
                                if (answer.IsFieldExist(BatchFields.FLD_PASS0_AR))
                                {
                                    p.permissions = answer.GetField<Permissions>(BatchFields.FLD_PASS0_AR);
                                    p.SecurityTimeStamp = this.SecurityTimeStamp;
                                }
                            }
                            else
                                if (passwords[1] == p.passwordHash)
                                {
                                    if (answer.IsFieldExist(BatchFields.FLD_PASS1_AR))
                                    {
                                        p.permissions = answer.GetField<Permissions>(BatchFields.FLD_PASS1_AR);
                                        p.SecurityTimeStamp = this.SecurityTimeStamp;
                                    }
                                }
                                else
                                    if (passwords[2] == p.passwordHash)
                                    {
                                        if (answer.IsFieldExist(BatchFields.FLD_PASS2_AR))
                                        {
                                            p.permissions = answer.GetField<Permissions>(BatchFields.FLD_PASS2_AR);
                                            p.SecurityTimeStamp = this.SecurityTimeStamp;
                                        }
                                    }
                                    else
                                        if (passwords[3] == p.passwordHash)
                                        {
                                            if (answer.IsFieldExist(BatchFields.FLD_PASS3_AR))
                                            {
                                                p.permissions = answer.GetField<Permissions>(BatchFields.FLD_PASS3_AR);
                                                p.SecurityTimeStamp = this.SecurityTimeStamp;
                                            }

                                        }
                        }
                    }
                }
                else
                {
                    // set default rights for older loggers (no HW security services).
                    AccessControl.Password p = AccessControl.getDomainAccess(AccessControl.ItemType.Logger, this.SerialNumber, AccessControl.Domain);
                    // Older models cannot report rights, so the domain entry is given ALL with the
                    // current local time.
                    p.permissions = Permissions.ALL;
                    p.SecurityTimeStamp = DateTime.Now;
                }
     
                // Only the low four bits of ORRV become the battery state; with no such field the
                // stored state is cleared to unknown.
                if (answer.IsFieldExist(BatchFields.FLD_ORRV_BATT))
                    this.BatteryState = (BatteryImpedance?)(answer.GetField<OrrvBatt>(BatchFields.FLD_ORRV_BATT).ORRV & 0x0F);
                else
                    this.BatteryState = null;

				// A fresh status is built from the answer; assigning it through Status stores it
				// and refreshes the cache, so the sensor texts below already use the new values.
				GetNodeStatusAnswer status = new GetNodeStatusAnswer();
                status.RSSI = answer.GetField<RSSI>(BatchFields.FLD_RSSI);
                status.Bvolt = answer.GetField<int>(BatchFields.FLD_BVOLT);
                status.Pages = answer.GetField<int>(BatchFields.FLD_PAGES);
                status.LogStat = answer.GetField<byte>(BatchFields.FLD_LOGSTAT);
                status.ReportDescription = answer.GetField<RF_Reports>(BatchFields.FLD_RF_REPORTS); 

                status.Sensor1 = new SensorStruct();
                status.Sensor1.Type = answer.GetField<SensorTypeFormat>(BatchFields.FLD_SNS1_DESCR).Type;
                status.Sensor1.Format = answer.GetField<SensorTypeFormat>(BatchFields.FLD_SNS1_DESCR).Format;
                status.Sensor1.Value = answer.GetField<int>(BatchFields.FLD_SNS1_VAL);

                status.Sensor2 = new SensorStruct();
                status.Sensor2.Type = answer.GetField<SensorTypeFormat>(BatchFields.FLD_SNS2_DESCR).Type;
                status.Sensor2.Format = answer.GetField<SensorTypeFormat>(BatchFields.FLD_SNS2_DESCR).Format;
                status.Sensor2.Value = answer.GetField<int>(BatchFields.FLD_SNS2_VAL);

                status.Sensor3 = new SensorStruct();
                status.Sensor3.Type = answer.GetField<SensorTypeFormat>(BatchFields.FLD_SNS3_DESCR).Type;
                status.Sensor3.Format = answer.GetField<SensorTypeFormat>(BatchFields.FLD_SNS3_DESCR).Format;
                status.Sensor3.Value = answer.GetField<int>(BatchFields.FLD_SNS3_VAL);

                status.NodeTime = answer.GetField<DateTime>(BatchFields.FLD_TIME);
                status.InfoTimeStamp = answer.GetField<DateTime?>(BatchFields.FLD_INFO_TIMESTAMP);
                this.Status = status;

                // LogStat bits as used here: the low two bits give the run state, 0x10 and 0x20
                // the two alarms, the top two the wrap-around state; e.g. 0x92 means logging,
                // running, alarm 1 on, alarm 2 off, wrap-around state 2.
                this.IsRunning = ((this.Status.LogStat & 0x03/*LOGGING_STATUS_MASK*/) != 0x00);
                switch (this.Status.LogStat & 0x03 /*LOGGING_STATUS_MASK*/)
                {
                    case 0x00:
                        this.RunningStatus = "stopped";
                        break;
                    case 0x01:
                        this.RunningStatus = "not logging (delayed start)";
                        break;
                    case 0x02:
                        this.RunningStatus = "logging";
                        break;
                    case 0x03:
                        this.RunningStatus = "full";
                        break;
                    default:
                        this.RunningStatus = "";
                        break;
                }

                // The stored alarm flags are replaced on every synchronization, so an alarm the
                // node no longer reports is cleared here.
                this.IsAlarm1Triggered = (this.Status.LogStat & 0x10) != 0 ;
                this.IsAlarm2Triggered = (this.Status.LogStat & 0x20) != 0;

                // Copies the per-sensor texts into stored values so list views need not load
                // Status.
                this.CurrentValues = this.SensorsStatus;
                this.CurrentValues1 = this.SensorsStatus1;
                this.CurrentValues2 = this.SensorsStatus2;
                this.CurrentValues3 = this.SensorsStatus3;

                this.MissionTimeStamp = answer.GetField<DateTime?>(BatchFields.FLD_STARTTIME);
                // (LogStat & 0xC0) >> 6 gives 0 to 3, e.g. 0x80 gives 2.
                this.IsWrapAroundEnabled = (WrapAroundState)((this.Status.LogStat & 0xC0) >> 6);

                this.Sensor1MeasurementPeriod = answer.GetField<MeasurementPeriod>(BatchFields.FLD_SNS1_PER);
                this.Sensor2MeasurementPeriod = answer.GetField<MeasurementPeriod>(BatchFields.FLD_SNS2_PER);
                this.Sensor3MeasurementPeriod = answer.GetField<MeasurementPeriod>(BatchFields.FLD_SNS3_PER);

                this.BatteryLogCount = answer.GetField<uint>(BatchFields.FLD_BATLOG_CNT);
                this.Sensor1LogCount = answer.GetField<uint>(BatchFields.FLD_SNS1LOG_CNT);
                this.Sensor2LogCount = answer.GetField<uint>(BatchFields.FLD_SNS2LOG_CNT);
                this.Sensor3LogCount = answer.GetField<uint>(BatchFields.FLD_SNS3LOG_CNT);

                // Pages plus one, times 256 bytes, e.g. 10 pages give 2816; the next check sets it
                // to 0 when no log counter has anything.
                this.Bytes = (this.LoggedPages + 1) * 256;

                if ((this.Sensor1LogCount + this.Sensor2LogCount + this.Sensor3LogCount + this.BatteryLogCount) == 0)
                    this.Bytes = 0;

                // Saved so the next runBatch sends these as the timestamps it already knows.
                this.CachedInfoTimestampBatch = this.Status.InfoTimeStamp;
                this.SecurityTimestampBatch = answer.GetField<DateTime?>(BatchFields.FLD_ACS_TIMESTAMP);
                // Clears the stored warning, and Updated = now makes Warning give null until more
                // than 24 hours have passed.
                this.Warning = null;
                this.Updated = DateTime.Now;
            }
            catch (TimeoutException tex)
            {
                // The failure text is stored before the exception is thrown again, so callers
                // still see the timeout.
                this.Warning = "Last synchronization was unsuccessful.";
                throw tex;
            }
        }

        /// <summary>
        /// Determines if current Model supports Hardware Access Control design
        /// </summary>
        /// <returns>TRUE - ACS services are fully supported, FALSE - Node has no ACS support, should be emulated</returns>
        public bool IsAccessControlSupported()
        {
            // Only the listed older types with SoftwareRevision below 2018 report no support, e.g.
            // revision 2017 gives false and 2018 gives true; every other type, Unknown included,
            // gives true.
            switch(this.Type)
            {
                // old models below 2018 software revision support legacy security design
                case RFNodeType.LoggerWEC_01:
                case RFNodeType.PumpLogger_PULOG_02:
                case RFNodeType.Logger_WEC_01_E:
                case RFNodeType.Logger_WEC_01_F:
                case RFNodeType.Logger_WEC_01_C:
                case RFNodeType.Logger_WEC_01_A:
                case RFNodeType.Logger_WEC_01_V:
                    if (this.SoftwareRevision < 2018)
                        return false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Made once with the SerialNumber current at first access and reused after that.
        /// </summary>
        public LogCollection Logs
        {
            get
            {
                if (_Logs == null)
                    _Logs = new LogCollection(SerialNumber);
                return _Logs;
            }
        }

        private LogCollection _Logs;

        /// <summary>
        /// Does very basic checks of the page integrity. Can be used to determine if Node is running or not.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool ValidatePage(byte[] data)
        {
            // A page counts as valid exactly when DataLog.getLog throws nothing; the parsed log
            // and the damaged-page count are thrown away.
            try
            {
                int badBad;
                DataLog.getLog(new List<byte[]> { data }, 0, true, out badBad);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public byte[] RetrieveSystemPage(int serialNumber, AccessControl.Password access, int requestedPage, string errorText, byte? logid, DateTime? missionStartTime)
        {
            // Outside revisions 2026 to 2034 no read is tried and the method throws errorText at
            // once.
            if (SoftwareRevision >= 2026 && SoftwareRevision < 2035)
            {
				// Revision < 2035: we may get a page from previous logging, so we check this page carefully:
				// correct Log ID and correct System Page number are required. Additional optional check
				// for Mission ID if any exists on the server.
				for (int i = 0; i < 3; i++)
				{
                    // try to read node's EEPROM page
					ReadNodeBinaryUDBRequest request = new ReadNodeBinaryUDBRequest();
					request.NodeSerialID = this.SerialNumber;
					request.LogsUDBNo = BinaryUDBNo.EEPROM;
					// The three tries read three consecutive 256-byte blocks at offsets 0, 256 and
					// 512, and the first block that passes every check is returned.
					request.Offset = i * 256;
					request.Cnt = 256;
                    ReadNodeBinaryUDBAnswer answer = Gateway.sendMessageToNode(access, SerialNumber, ref this.TXPower,request);

                    // reject wrong length answer
                    if (answer == null || answer.Dat == null || answer.Dat.Length != 256)
                        continue;

                    // reject wrong Log ID
                    if (logid.HasValue && logid != answer.Dat[0])
                        continue;

                    // reject wrong page number
                    if (ZenlaVo.Lib.Utilities.extractInt3(answer.Dat, 1) != requestedPage)
                        continue;

                    // reject wrong Mission ID for System page #0 only
                    if (requestedPage == 0)
                    {
                        // Parse errors are caught here so that a bad block only moves on to the
                        // next offset.
                        try
                        {
                            int numberOfdamagedPages;
                            DataLog log = new DataLog(new List<byte[]> { answer.Dat }, false, out numberOfdamagedPages);

                            if (missionStartTime.HasValue)
                            {
                                // With no missionStartTime the mission check is skipped; otherwise
                                // the caller's time, converted to UTC, must equal the start date
                                // parsed from the block, and a null date from the block never
                                // matches.
                                DateTime missionIdFromPage = missionStartTime.Value.ToUniversalTime();
                                DateTime? missionIdFromServer = log.MissionStartDate;
                                if (missionIdFromPage != missionIdFromServer)
                                    continue;
                            }
                        }
                        catch
                        {
                            // unreadable pages are skipped
                            continue;
                        }
                    }

                    // all checks are ok - return the page
                    return answer.Dat;
                }
			}

            // Reached when the revision is out of range or all three blocks failed their checks.
            throw new Exception(errorText);

        }



        public void syncLogBatch(Action<ProgressCallbackResult> ProgressCallback, AccessControl.Password access)
		{
			// With no MissionTimeStamp the request keeps top page 0 and an empty map, telling the
			// node nothing about pages already stored.
			DownloadLogBatchRequest request = new DownloadLogBatchRequest();
			request.LastKnownMissionTimeStamp = this.MissionTimeStamp;
			request.TopPageNumber = 0;
			request.PageWindowMap = new byte[0];

			// Resets this serial's shared download tables: an empty missing-page list, -1 as the
			// initial count the progress thread waits on, and a count of 0.
			lock (Gateway.pagesToDownload)
            {
                Gateway.pagesToDownload[SerialNumber] = new List<int>();
                Gateway.pagesToDownload_init[SerialNumber] = -1;
                Gateway.pagesToDownload_count[SerialNumber] = 0;
            }

			// prebuild an array of already downloaded pages' indexes
			if (this.MissionTimeStamp != null)
			{
				// determine Top Page for window edge
				string missionStartDate = this.MissionTimeStamp.Value.ToString("ddMMyyyyHHmmss");
				// The top page is the highest page number stored for this mission; it stays 0 when
				// none is stored.
				foreach (int p in Database._getLogsPages(SerialNumber, missionStartDate))
                {
					if (p > request.TopPageNumber)
						request.TopPageNumber = p;
                }

				// let's find all pages which are already existing in DB - we not need to re-download it.
				// we are building a buffer where corresponding bit of the page is set in i-bit of the byte if the page #N*8+i exists in DB
				// these pages will not be downloaded in this download cycle.
				byte pageByte = 0;
				// we scan 512 pages below Top Page - but not earlier than Top Page #0
                List<byte> map = new List<byte>();
				// The shift in the loop header moves each page's bit one place left per step, so
				// in every byte the first page of its group of eight ends in bit 7; e.g. top page
				// 20 with pages 20 and 13 missing gives a first byte of 0x81.
				for (int i=0;i<512;pageByte <<=1,i++)
				{
					int currentPageNo = request.TopPageNumber - i;
					// if page number became <0, we have done all 512 pages below Top Page, stop it
					if (currentPageNo < 0)
						break;
					bool fromDB = false;
					// A page counts as missing when it is absent or not exactly 256 bytes long;
					// its number is also added to the shared missing-page list.
					byte[] pg = Database.getPage(SerialNumber, missionStartDate, request.TopPageNumber - i);
					if (pg == null)
						fromDB = true;
					else if (pg.Length != 256)
						fromDB = true;

					// bit 0 set when page is missed in DB, Node will be asked to download it
					if (fromDB == true)
					{
						pageByte |= 1;

                        lock (Gateway.pagesToDownload)
                        {
                            Gateway.pagesToDownload[SerialNumber].Add(currentPageNo);
                        }
					}

					// each map byte holds 8 pages
					if ((i % 8) == 7)
					{
						// A full byte covers eight pages counted down from the top; byte k covers
						// pages top-8k down to top-8k-7.
						map.Add(pageByte);
						pageByte = 0;
					}
					else if (currentPageNo == 0)
					{
						// page #0 reached: shift the last byte up to the byte boundary
						while ((i % 8) != 7)
						{
							// Padding shifts put the partial last byte into the same bit positions
							// as a full one, e.g. top page 20 reaches page 0 at step 20 and shifts
							// three more times to step 23; the next step's page is negative and
							// ends the loop.
							pageByte <<= 1;
							i++;
						}
						map.Add(pageByte);
					}
				}
                // remove trailing zeroes
                while (map.Count > 0)
                {
                    // Only zero bytes at the end are removed, so zero bytes nearer the top page
                    // keep the later bytes in place, e.g. {0x00, 0x40, 0x00} becomes {0x00, 0x40}
                    // and an all-zero map becomes empty.
                    if (map[map.Count - 1] != 0)
                        break;
                    map.RemoveAt(map.Count - 1);
                }

                request.PageWindowMap = map.ToArray();
			}

            // send request to node
            // and report pages downloading progress, if Callback is requested
            Thread t = null; 
            // The progress thread first polls every 100 ms until the initial count for this serial
            // is no longer -1, then reports each time the remaining count changes.
            if (ProgressCallback != null)
            {
                t = new Thread(
                    delegate()
                    {
                        int initialPages = 0;
                        while (true)
                        {
                            Thread.Sleep(100);
                            lock (Gateway.pagesToDownload)
                                if (Gateway.pagesToDownload_init[SerialNumber] != -1)
                                {

                                    initialPages = Gateway.pagesToDownload_init[SerialNumber];
                                    break;
                                }
                        }

                        int prevPages = -1;
                        while (true)
                        {
                            Thread.Sleep(100);
                            lock (Gateway.pagesToDownload)
                            {
                                // The callback runs while the lock on Gateway.pagesToDownload is
                                // held, so a slow callback holds up every other user of that lock.
                                if (Gateway.pagesToDownload_count[SerialNumber] != prevPages)
                                {
                                    prevPages = Gateway.pagesToDownload_count[SerialNumber];
                                    try
                                    {
                                        // Exceptions from the callback are swallowed, so a failing
                                        // callback does not end progress reporting.
                                        ProgressCallback(new ProgressCallbackResult(initialPages - prevPages, initialPages));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                );
                // As a background thread it does not keep the process alive if the download never
                // finishes.
                t.IsBackground = true;
                t.Start();
            }

            try
            {
                // Batch 4 runs the download on the calling thread; the finally block stops the
                // progress thread whether it succeeds or throws.
                runBatch(request, access, 4, false);
            }
            finally
            {
                if (t != null)
                {
                    t.Abort();
                    t.Join();
                }
            }


		}

		public static void DumpPage(string pageSource, int page, byte[] data)
		{
			// Forwards to the full overload with 16 as pageSize.
			DumpPage(pageSource, page, data, 16);
		}

		/// <summary>
		/// Saves Log Page content into text file
		/// </summary>
		/// <param name="pageSource">Page Source</param>
		/// <param name="page">Page number</param>
		/// <param name="data">Page data</param>
		/// <param name="pageSize">Page size in bytes</param>
		public static void DumpPage(string pageSource, int page, byte[] data, int pageSize)
		{
			try
			{
				// Nothing is written when no pages log folder is set; any failure while writing is
				// swallowed, so dumping never reaches the caller.
				if (String.IsNullOrEmpty(Settings.PagesLogPath))
					return;

				// Opened with append true, so each dump is added to the end of pages.txt.
				using (StreamWriter w = new StreamWriter(Path.Combine(Settings.PagesLogPath, "pages.txt"), true))
				{
					w.WriteLine("-----------------------------------------------------");
					w.WriteLine("Page #" + page + " from " + pageSource);
					w.Write(ZenlaVo.Lib.Utilities.HexDump(data, pageSize));
				}
			}
			catch
			{
			}
		}


        /// <summary>
        /// uses in Pt-100 only
        /// </summary>
        public int DownloadProcent { get; set; }





        /// <summary>
        /// If Automatic download failed, it could be a re-try, we have to store it
        /// </summary>
        public bool IsDownloadAfterAlarmNeeded
        {
            get
            {
                // Stored per node, so the request to retry survives restarts until it is cleared.
                return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsDownloadAfterAlarmNeeded");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsDownloadAfterAlarmNeeded", value);
            }
        }

        public bool IsAutomaticDownloadRequested
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsAutomaticDownloadRequested");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsAutomaticDownloadRequested", value);
            }
        }

        public bool IsAutomaticDownloadEnabled
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsAutomaticDownloadEnabled");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsAutomaticDownloadEnabled", value);
            }
        }

        public DateTime? LastSuccessfulDownload
        {
            get
            {
                // Stored per node as a nullable date; null means nothing has been recorded.
                return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "LastSuccessfulDownload");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "LastSuccessfulDownload", value);
            }
        }

        public DateTime? SuppressAutomaticDownloadDate
        {
            get
            {
                // Stored per node as a nullable date.
                return TempReport.API.PlugIns.Database.getNodeDateValue(this.SerialNumber, "SuppressAutomaticDownloadDate");
            }

            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "SuppressAutomaticDownloadDate", value);
            }
        }

        /// <summary>
        /// Contact fields are plain stored strings with no format checks in this class.
        /// </summary>
        public string Phone1 { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Phone1"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Phone1", value); } }
        public string Phone2 { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Phone2"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Phone2", value); } }
        public string Phone3 { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Phone3"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Phone3", value); } }

        public string Email1 { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Email1"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Email1", value); } }
        public string Email2 { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Email2"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Email2", value); } }
        public string Email3 { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "Email3"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "Email3", value); } }

        public string EmailForAlarms { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "EmailForAlarms"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "EmailForAlarms", value); } }

        /// <summary>
         /// Defines if Alarm Email mast include Mission Commnet, yes or no
         /// </summary>
		public bool IncludeMissionCommentEmail
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IncludeMissionCommentEmail");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IncludeMissionCommentEmail", value);
			}
		}

        /// <summary>
        /// Phone number to send SMS alarm to
        /// </summary>
        public string SMSForAlarms { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "SMSForAlarms"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "SMSForAlarms", value); } }

		/// <summary>
		/// Defines if Alarm SMS mast include Mission Commnet, yes or no
		/// </summary>
		public bool IncludeMissionCommentSMS
		{
			get
			{
				return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IncludeMissionCommentSMS");
			}

			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IncludeMissionCommentSMS", value);
			}
		}

        /// <summary>
        /// Текст сообщения, используется для смс и для email
        /// </summary>
        public string SMSAdditionalComment { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "SMSAdditionalComment"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "SMSAdditionalComment", value); } }

        /// <summary>
        /// Текст сообщения, используется для смс и для email
        /// </summary>
        public string EmailAdditionalComment { get { return TempReport.API.PlugIns.Database.getNodeValue(this.SerialNumber, "EmailAdditionalComment"); } set { TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "EmailAdditionalComment", value); } }


        public bool IsSendEmail
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsSendEmail");
            }
			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsSendEmail", value);
			}
        }

        /// <summary>
        /// Нужно ли делать рассылку при тревоге или нет
        /// </summary>
        public bool IsSendSMS
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeBoolValue(this.SerialNumber, "IsSendSMS");
            }
			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "IsSendSMS", value);
			}
        }

		/// <summary>
		/// month day for next auto-download
		/// </summary>
        public long ScheduledAutomaticDownloadDay
        {
            get
            {
                // Stored as a long per node, with no range check in this class.
                return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "ScheduledAutomaticDownloadDay");
            }
            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "ScheduledAutomaticDownloadDay", value);
            }
        }

		/// <summary>
		/// automatic download time (in `mins` values)
		/// </summary>
		public long ScheduledAutomaticDownloadTime
		{
			get
			{
				// Stored as a long with no range check in this class.
				return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "ScheduledAutomaticDownloadTime");
			}
			set
			{
				TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "ScheduledAutomaticDownloadTime", value);
			}
		}

        public long AutomaticDownloadInterval
        {
            get
            {
                return TempReport.API.PlugIns.Database.getNodeLongValue(this.SerialNumber, "AutomaticDownloadInterval");
            }
            set
            {
                TempReport.API.PlugIns.Database.setNodeValue(this.SerialNumber, "AutomaticDownloadInterval", value);
            }
        }


        /// <summary>
        /// Sets the logger to logger mode.
        /// </summary>
        /// <returns></returns>
        public bool Capture()
        {
            // Owner access is looked up first because the password commands below are sent with
            // it.
            AccessControl.Password access = AccessControl.GetAccessFor(Permissions.OWNER, this.SerialNumber);

			// The three password commands go in this order: read the domain rights, write this
			// installation's domain, then clear the alien domain rights; the value each call
			// returns is not used.
			Classes.SetRFPasswordRequest.Send(access, ref this.TXPower, this.SerialNumber, PassCmd.RD_DOMAIN_AR, 0u, Permissions.NONE);
            // set domain for new equipment
			Classes.SetRFPasswordRequest.Send(access, ref this.TXPower, this.SerialNumber, PassCmd.WR_DOMAIN, AccessControl.Domain, Permissions.NONE);
			// clear the external domain permissions for AlienDomain; there will be no remote access, but still UNKEY will work
            Classes.SetRFPasswordRequest.Send(access, ref this.TXPower, this.SerialNumber, PassCmd.WR_ALIEN_AR, 0u, Permissions.NONE);

            // activate Logger Mode
            RunPrescriptRequest request = new RunPrescriptRequest();
            // PrescriptParam 1 with the Sleep command is the logger-mode step; the result of the
            // send is not checked, so the method returns true unless something throws.
            request.NodeSerialID = SerialNumber;
            request.Group = 0;
            request.PrescriptParam = 1;
            request.PrescriptCommand = PrescriptCommand.Sleep;
            Gateway.sendMessage(request);
            return true;
        }

        /// <summary>
        /// Same as sleep(true), which waits for the node's answer.
        /// </summary>
        public void sleep()
        {
            sleep(true);
        }

        public void sleep(bool isWaitForAnswer)
        {
            try
            {
                // Waits for the RF port's running script to finish before this request is sent.
                RFPort.WaitForScriptComplete();
                RunPrescriptRequest request = new RunPrescriptRequest();
                request.NodeSerialID = SerialNumber;
                request.Group = 0;
                request.PrescriptParam = 0;
                request.PrescriptCommand = PrescriptCommand.Sleep;
                // PrescriptParam2 = 1 is set only when the caller does not wait for an answer;
                // every exception is swallowed, so callers cannot tell whether the node received
                // the command.
                if (!isWaitForAnswer)
                    request.PrescriptParam2 = 1;
                Gateway.sendMessage(request);
            }
            catch (Exception)
            {
                // ошибка может быть и в том, что на логгере юзер не установлен, т.е. несовместимость. бросать не можем.
            }
        }
        #endregion
    }
}
