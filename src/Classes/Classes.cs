using System;
using System.Collections.Generic;
using System.Linq;
using TempReport.API;
using TempReportCore;
using Serializer;
using Newtonsoft.Json;


namespace Classes
{
	#region Commands communicating to dongle

	#region Utilities

	/// <summary>
	/// Bring a temperature from degree to the encoded format
	/// </summary>
	public static class Converter
	{
		/// <summary>
		/// Encodes a value depending on a data format
		/// </summary>
		/// <param name="format">Format of data</param>
		/// <param name="value">value to format</param>
		/// <returns>Encoded value</returns>
		public static int EncodeValue(DataFormat format, double value)
		{
			// Each case here is meant to invert the matching DecodeValue case, so change both
			// together. The (int) casts truncate toward zero rather than round.
			switch (format)
			{
				case DataFormat.TEMP_M100_P309:
					// This uses an offset of 100 degrees and 0.1 degree steps. For example, 25.37
					// gives 125.37 * 10, truncated to 1253. Inputs below -100 give negative raw
					// values.
					return (int)((value + 100) * 10);

				case DataFormat.RHUM_0_100:
					// Steps of 0.1 percent: 45.6 gives 456.
					return (int)(value * 10);

				case DataFormat.AC_CURR_0_10A:
					// Divides by 10 while DecodeValue multiplies by 10, so the last digit is lost.
					// 1234 encodes to 123 and decodes back to 1230.
					return (int)(value / 10);

				case DataFormat.LIQUID_0_100:
					// Same scale as humidity: 80.5 gives 805.
					return (int)(value * 10);

				case DataFormat.TEMP16_M202_P453:
					// Offset 202 and steps of 0.01 degree: 25.0 gives 22700, matching the 20200
					// that DecodeValue subtracts.
					return (int)((value + 202) * 100);

				case DataFormat.TEMP15_M202_P453:
					// Offset 202 and steps of 0.02 degree: 25.0 gives 11350. DecodeValue doubles
					// the raw value back to the 0.01 scale.
					return (int)((value + 202) * 50);

				default:
					// Unlisted formats, VOLT_10mV included, pass the value through truncated to
					// int.
					return (int)(value);
			}
		}

		/// <summary>
		/// Readings decoder
		/// </summary>
		/// <param name="format">Data format of readings</param>
		/// <param name="rawValue">Value to decode</param>
		/// <returns>Decoded value into representing measurement</returns>
		public static double DecodeValue(DataFormat format, int rawValue)
		{
			// Several cases compute in float and then widen to double, so results carry float
			// rounding. For example, 1253 / 10.0f - 100.0f is slightly above 25.3.
			switch (format)
			{
				case DataFormat.TEMP_M100_P309:
					// Raw 1253 gives 125.3 - 100, about 25.3.
					double v = (rawValue / 10.0f) - 100.0f;
					// Raw values of 10 or below decode to -99 or less and come back as the -273.15
					// marker. Readings between -100 and -99 therefore cannot be told apart from
					// it.
					if (v <= -99)
						v = -273.15f;
					return v;

				case DataFormat.RHUM_0_100:
					// Raw 456 gives 45.6.
					return (rawValue / 10.0f);

				case DataFormat.VOLT_10mV:
					// Raw counts are 10 mV steps: raw 365 gives 3.65 volts.
					return (rawValue / 100.0f);

				case DataFormat.AC_CURR_0_10A:
					// Raw 123 gives 1230. See EncodeValue for the digit lost on the way in.
					return ((float)rawValue * 10);

				case DataFormat.LIQUID_0_100:
					return (rawValue / 10.0f);

				case DataFormat.TEMP16_M202_P453:
					// Because raw 0 is taken as the marker, it never decodes to -202 degrees.
					// Otherwise raw 22700 gives 25.0. The marker is -273.15f widened to double, so
					// it is not exactly equal to the double literal -273.15.
					if (rawValue == 0)
						return -273.15f; // bad temperature mean sensor is not physically connected
					else
						return ((rawValue - 20200.0) / 100.0);

				case DataFormat.TEMP15_M202_P453:
					// Apart from raw 0, the raw value counts 0.02 degree steps. Raw 11350 gives
					// (22700 - 20200) / 100 = 25.0.
					if (rawValue == 0)
						return -273.15f; // bad temperature mean sensor is not physically connected
					else
						return ((rawValue * 2 - 20200.0) / 100.0);

				default:
					// Unknown formats return the raw value unchanged.
					return (rawValue);
			}

		}

		/// <summary>
		/// Convert the raw value into a formated string value
		/// </summary>
		/// <param name="format">data format</param>
		/// <param name="rawValue">value to format</param>
		/// <returns>Formated string value</returns>
		public static string FormatValueText(DataFormat format, int rawValue)
		{
			// string.Format uses the current culture, so the decimal separator may be a comma.
			// Every case goes through DecodeValue, so the -273.15 marker prints as an ordinary
			// temperature and not as separate text.
			switch (format)
			{
				case DataFormat.VOLT_10mV:
					return string.Format("V {0:0.0}V", DecodeValue(format, rawValue));

				case DataFormat.TEMP_M100_P309:
					// Raw 1253 gives "T 25.3°C".
					return string.Format("T {0:0.0}°C", DecodeValue(format, rawValue));

				case DataFormat.TEMP16_M202_P453:
				case DataFormat.TEMP15_M202_P453:
					// Two decimals match the 0.01 and 0.02 degree steps of these formats. Raw
					// 22700 under TEMP16 gives "T 25.00°C".
					return string.Format("T {0:0.00}°C", DecodeValue(format, rawValue));

				case DataFormat.RHUM_0_100:
					return string.Format("H {0:0.0}%", DecodeValue(format, rawValue));

				case DataFormat.AC_CURR_0_10A:
					// This has no numeric format, so the full double is printed. Raw 123 gives "A
					// 1230mA".
					return string.Format("A {0}mA", DecodeValue(format, rawValue));

				case DataFormat.LIQUID_0_100:
					return string.Format("L {0:0.0}%", DecodeValue(format, rawValue));

				default:
					// Unlisted formats print the decoded value after a question mark.
					return string.Format("? {0}", DecodeValue(format, rawValue));
			}
		}
		
	}

	/// <summary>
	/// Struct to send / get Sensors parameters
	/// </summary>
	public class SensorStruct : SerializedStuct
	{
		/// <summary>
		/// Just copy of SensorType
		/// </summary>
		[SerializedType(Coding.Byte)]
		public SensorType Type { get; set; }  // just copy of SensorType

		/// <summary>
		/// Just copy of DataFormat
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DataFormat Format { get; set; } // just copy of DataFormat

		/// <summary>
		/// readings in raw format
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public int Value { get; set; } // readings in raw format

		/// <summary>
		/// Readings in formated string
		/// </summary>
		public string FormatedValue
		{
			get
			{
				// Recomputed from Format and Value on every read. Nothing is cached.
				return Converter.FormatValueText(Format, Value);
			}

		}

		/// <summary>
		/// Sensors readings period
		/// </summary>
		[SerializedType(Coding.Byte)]
		public MeasurementPeriod Period { get; set; }

		/// <summary>
		/// True if a sensor is plugged to the node
		/// </summary>
		public bool isExist
		{
			get
			{
				// Only NOT_PLUGGED counts as absent. Any other type, including values outside the
				// known ones, counts as present.
				return (Type != SensorType.NOT_PLUGGED);
			}
		}

		/// <summary>
		/// True if a sensor is activated
		/// </summary>
		public bool isActive
		{
			get
			{
				if (false == isExist)
					return false;
				// A raw value of 0 counts as inactive even when a sensor is plugged in. A genuine
				// zero reading, such as 0.0% under RHUM_0_100, therefore also reads as inactive.
				// For TEMP16 and TEMP15, raw 0 is also the marker in DecodeValue.
				if (this.Value == 0)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Tooltip to indicate sensor type
		/// </summary>
		public string iconTooltip
		{
			get
			{
				// Chosen by Format, not Type, so a sensor whose type and format disagree is
				// labelled by its format. Any inactive sensor, whether absent or reading raw 0,
				// gets the same unplugged text.
				switch (Format)
				{
					case DataFormat.TEMP_M100_P309:
					case DataFormat.TEMP16_M202_P453:
					case DataFormat.TEMP15_M202_P453:
						if (isActive)
							return "Temperature Sensor";
						return "Sensor Unplugged!";

					case DataFormat.RHUM_0_100:
						if (isActive)
							return "Humidity Sensor";
						return "Sensor Unplugged!";

					case DataFormat.AC_CURR_0_10A:
						if (isActive)
							return "AC Current Sensor";
						return "Sensor Unplugged!";

					case DataFormat.LIQUID_0_100:
						if (isActive)
							return "Liquid Sensor";
						return "Sensor Unplugged!";

					// VOLT_10mV has no case here or in icon, so voltage sensors are labelled as
					// unknown.
					default:
						if (isActive)
							return "Unknown Sensor";
						return "Sensor Unplugged!";

				}
			}
		}

		/// <summary>
		/// Icon file name forming regarding sensor type
		/// </summary>
		public string icon
		{
			get
			{
				// Like iconTooltip, this chooses by Format and returns the disabled name whenever
				// isActive is false. Active and disabled names follow different patterns, with
				// only the disabled ones ending in _gif.
				switch (Format)
				{
					case DataFormat.TEMP_M100_P309:
					// All three temperature formats share one icon.
					case DataFormat.TEMP16_M202_P453:
					case DataFormat.TEMP15_M202_P453:
						if (isActive)
							return "sensor_temperature";
						return "sensor_temperature_disabled_gif";

					case DataFormat.RHUM_0_100:
						if (isActive)
							return "sensor_humidity";
						return "sensor_humidity_disabled_gif";

					case DataFormat.AC_CURR_0_10A:
						if (isActive)
							return "sensor_current";
						return "sensor_current_disabled_gif";

					case DataFormat.LIQUID_0_100:
						if (isActive)
							return "sensor_liquid";
						return "sensor_liquid_disabled_gif";

					default:
						if (isActive)
							return "sensor_unknown";
						return "sensor_unknown_disabled_gif";
				}
			}
		}

	}

	/// <summary>
	/// Node reports flags
	/// </summary>
	public class RF_Reports : SerializedStuct
	{
		/// <summary>
		/// Report period
		/// </summary>
		[SerializedType(Coding.Bits4)]
		public MeasurementPeriod ReportPeriod { get; set; }

		/// <summary>
		/// reserved, must be 000
		/// </summary>
		[SerializedType(Coding.Bits3)]
		public byte Reserved { get; set; }

		/// <summary>
		/// True is datalogs are transmitted when latest one received was alarm-triggered
		/// </summary>
		[SerializedType(Coding.BooleanBit)]
		public bool IsDatalogReportEnabled { get; set; }
	}
	#endregion

	#region dongle commands

	/// <summary>
	/// Send an order to a node
	/// </summary>
	public class SetReportBatchRequest : SerializedStuct, BatchStruct
	{
		/// <summary>
		/// command code 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Command { get { return (byte)DataCommand.SET_BASE; } }

		/// <summary>
		/// Mep group 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node sereial number to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Output RF power
		/// </summary>
		[SerializedType(Coding.Byte)]
		public Range RFPower { get; set; }

		/// <summary>
		/// Number of seconds the node stay awake during a communication process
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WakeupDiration { get; set; }

		/// <summary>
		/// specify if security password or security password is currently sent in the message
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DomPass DomPass { get; set; }

		/// <summary>
		/// Domain, or Password according to DomPass field content
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 DomainOrPassword { get; set; }

		/// <summary>
		/// batch number for later replies matching
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte BatchNumber { get; set; }

		/// <summary>
		/// Wakup Repeater latch
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WkpRtrLim { get; set; }

		/// <summary>
		/// Number of allowed tries if not received acknowledge or timeout occurs
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte NumberOfRetries { get; set; }

		/// <summary>
		/// Time to use to set values to the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }

		/// <summary>
		/// time for identifying security settings in the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }

		/// <summary>
		/// Domain used to write security passwords
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckDomain { get; set; }

		/// <summary>
		/// master password common to all site
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword1 { get; set; }

		/// <summary>
		/// Site password common to all sites
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword2 { get; set; }
		/// <summary>
		/// Password 1
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword3 { get; set; }
		/// <summary>
		/// Password 2
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword4 { get; set; }

		/// <summary>
		/// Global time to set.This feature can be disabled inserting the QueryNewDateTime command in the queries
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }

		/// <summary>
		/// List of "reply fields" appened to the broadcast frame so that each node knows when to answer
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }

		/// <summary>
		/// report task
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte SetAlarmOptionalField { get { return (byte)SetOptionalFields.SetReport; } }

		/// <summary>
		/// period of time whereafter a report is transmitted if transmssions are enabled
		/// </summary>
		[SerializedType(Coding.Byte)]
		public MeasurementPeriod ReportTask { get; set; }

		/// <summary>
		/// datalogging task
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte DatalogTask { get; set; }

	}

	/// <summary>
	/// Start a node's logger
	/// </summary>
	public class StartLoggerBatchRequest : SerializedStuct, BatchStruct
	{
		/// <summary>
		/// command code 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Command { get { return (byte)DataCommand.SET_BASE; } }

		/// <summary>
		/// Mep group 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node sereial number to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Output RF power
		/// </summary>
		[SerializedType(Coding.Byte)]
		public Range RFPower { get; set; }

		/// <summary>
		/// Number of seconds the node stay awake during a communication process
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WakeupDiration { get; set; }

		/// <summary>
		/// specify if security password or security password is currently sent in the message
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DomPass DomPass { get; set; }

		/// <summary>
		/// Domain, or Password according to DomPass field content
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 DomainOrPassword { get; set; }

		/// <summary>
		/// batch number for later replies matching
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte BatchNumber { get; set; }

		/// <summary>
		/// Wakup Repeater latch
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WkpRtrLim { get; set; }

		/// <summary>
		/// Number of allowed tries if not received acknowledge or timeout occurs
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte NumberOfRetries { get; set; }

		/// <summary>
		/// Time to use to set values to the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }

		/// <summary>
		/// time for identifying security settings in the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }

		/// <summary>
		/// Domain used to write security passwords
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckDomain { get; set; }

		/// <summary>
		/// master password common to all site
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword1 { get; set; }

		/// <summary>
		/// Site password common to all sites
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword2 { get; set; }
		/// <summary>
		/// Password 1
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword3 { get; set; }
		/// <summary>
		/// Password 2
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword4 { get; set; }

		/// <summary>
		/// Global time to set.This feature can be disabled inserting the QueryNewDateTime command in the queries
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }

		/// <summary>
		/// List of "reply fields" appened to the broadcast frame so that each node knows when to answer
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }

		/// <summary>
		/// logger task
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte SetAlarmOptionalField { get { return (byte)SetOptionalFields.SetLogger; } }

		/// <summary>
		/// Mission start time
		/// </summary>
		[SerializedType(Coding.NullableDateTime01012001)]
		public DateTime? MissionTimeStamp { get; set; }
		/// <summary>
		/// Sensor1 period
		/// </summary>
		[SerializedType(Coding.Byte)]
		public MeasurementPeriod Sensor1Interval { get; set; }
		/// <summary>
		/// Sensor2 period
		/// </summary>
		[SerializedType(Coding.Byte)]
		public MeasurementPeriod Sensor2Interval { get; set; }
		/// <summary>
		/// Sensor3 period
		/// </summary>
		[SerializedType(Coding.Byte)]
		public MeasurementPeriod Sensor3Interval { get; set; }
		/// <summary>
		/// Set the location field
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public Byte[] Location { get; set; }
		/// <summary>
		/// Set the mission comment
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public Byte[] MissionComment { get; set; }

	}

	/// <summary>
	/// Read security passwords
	/// </summary>
	public class ReadSecurityBatchRequest : SerializedStuct, BatchStruct
	{
		/// <summary>
		/// command code 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Command { get { return (byte)DataCommand.SET_BASE; } }

		/// <summary>
		/// Mep group 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node sereial number to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Output RF power
		/// </summary>
		[SerializedType(Coding.Byte)]
		public Range RFPower { get; set; }

		/// <summary>
		/// Number of seconds the node stay awake during a communication process
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WakeupDiration { get; set; }

		/// <summary>
		/// specify if security password or security password is currently sent in the message
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DomPass DomPass { get; set; }

		/// <summary>
		/// Domain, or Password according to DomPass field content
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 DomainOrPassword { get; set; }

		/// <summary>
		/// batch number for later replies matching
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte BatchNumber { get; set; }

		/// <summary>
		/// Wakup Repeater latch
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WkpRtrLim { get; set; }

		/// <summary>
		/// Number of allowed tries if not received acknowledge or timeout occurs
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte NumberOfRetries { get; set; }

		/// <summary>
		/// Time to use to set values to the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }

		/// <summary>
		/// time for identifying security settings in the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }

		/// <summary>
		/// Domain used to write security passwords
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckDomain { get; set; }

		/// <summary>
		/// master password common to all site
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword1 { get; set; }

		/// <summary>
		/// Site password common to all sites
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword2 { get; set; }
		/// <summary>
		/// Password 1
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword3 { get; set; }
		/// <summary>
		/// Password 2
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword4 { get; set; }

		/// <summary>
		/// Global time to set.This feature can be disabled inserting the QueryNewDateTime command in the queries
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }

		/// <summary>
		/// List of "reply fields" appened to the broadcast frame so that each node knows when to answer
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }
		
		/// <summary>
		/// Read security task
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte OptionalFieldType { get { return (byte)SetOptionalFields.ReadSecurity; } }
		/// <summary>
		/// Data structure indicator (for internal usage only)
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte StaticByte1 { get { return 14; } }
		/// <summary>
		/// Data structure indicator (for internal usage only)
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte StaticByte2 { get { return 63; } }

	}

	/// <summary>
	/// Write passwords to the node
	/// </summary>
	public class WriteSecurityBatchRequest : SerializedStuct, BatchStruct
	{
		/// <summary>
		/// command code 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Command { get { return (byte)DataCommand.SET_BASE; } }

		/// <summary>
		/// Mep group 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node sereial number to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Output RF power
		/// </summary>
		[SerializedType(Coding.Byte)]
		public Range RFPower { get; set; }

		/// <summary>
		/// Number of seconds the node stay awake during a communication process
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WakeupDiration { get; set; }

		/// <summary>
		/// specify if security password or security password is currently sent in the message
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DomPass DomPass { get; set; }

		/// <summary>
		/// Domain, or Password according to DomPass field content
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 DomainOrPassword { get; set; }

		/// <summary>
		/// batch number for later replies matching
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte BatchNumber { get; set; }

		/// <summary>
		/// Wakup Repeater latch
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WkpRtrLim { get; set; }

		/// <summary>
		/// Number of allowed tries if not received acknowledge or timeout occurs
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte NumberOfRetries { get; set; }

		/// <summary>
		/// Time to use to set values to the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }

		/// <summary>
		/// time for identifying security settings in the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }

		/// <summary>
		/// Domain used to write security passwords
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckDomain { get; set; }

		/// <summary>
		/// master password common to all site
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword1 { get; set; }

		/// <summary>
		/// Site password common to all sites
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword2 { get; set; }
		/// <summary>
		/// Password 1
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword3 { get; set; }
		/// <summary>
		/// Password 2
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword4 { get; set; }

		/// <summary>
		/// Global time to set.This feature can be disabled inserting the QueryNewDateTime command in the queries
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }

		/// <summary>
		/// List of "reply fields" appened to the broadcast frame so that each node knows when to answer
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }

		/// <summary>
		/// Write security task
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte OptionalFieldType { get { return (byte)SetOptionalFields.WriteSecurity; } }
		/// <summary>
		/// Mask specifying which item must be updated (must be a combination of SecurityBits
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Mask { get; set; }
		/// <summary>
		/// new domain to be set
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 Domain { get; set; }
		/// <summary>
		/// access right to be set for that domain 
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public TempReport.API.Permissions DomainAccessRights { get; set; }
		/// <summary>
		/// access rights to reset for other domains than the current one
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public TempReport.API.Permissions AlienDomainAccessRights { get; set; }
		/// <summary>
		/// password 0 to be written
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 Password0 { get; set; }
		/// <summary>
		/// specific access rights for password 0
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public TempReport.API.Permissions Password0AccessRights { get; set; }
		/// <summary>
		/// password 1 to be written
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 Password1 { get; set; }
		/// <summary>
		/// specific access rights for password 1
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public TempReport.API.Permissions Password1AccessRights { get; set; }
		/// <summary>
		/// password 2 to be written
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 Password2 { get; set; }
		/// <summary>
		/// specific access rights for password 2
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public TempReport.API.Permissions Password2AccessRights { get; set; }
		/// <summary>
		/// password 3 to be written
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 Password3 { get; set; }
		/// <summary>
		/// specific access rights for password 3
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public TempReport.API.Permissions Password3AccessRights { get; set; }
		/// <summary>
		/// comment for password 0, 7 chars maximum
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public byte[] Password0Comment { get; set; }
		/// <summary>
		/// comment for password 1, 7 chars maximum
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public byte[] Password1Comment { get; set; }
		/// <summary>
		/// comment for password 2, 7 chars maximum
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public byte[] Password2Comment { get; set; }
		/// <summary>
		/// comment for password 3, 7 chars maximum
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public byte[] Password3Comment { get; set; }

	}

	/// <summary>
	/// Request to a node to download logs from it
	/// </summary>
	public class DownloadLogBatchRequest : SerializedStuct, BatchStruct
	{
		
		/// <summary>
		/// command code 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Command { get { return (byte)DataCommand.SET_BASE; } }

		/// <summary>
		/// Mep group 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node sereial number to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Output RF power
		/// </summary>
		[SerializedType(Coding.Byte)]
		public Range RFPower { get; set; }

		/// <summary>
		/// Number of seconds the node stay awake during a communication process
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WakeupDiration { get; set; }

		/// <summary>
		/// specify if security password or security password is currently sent in the message
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DomPass DomPass { get; set; }

		/// <summary>
		/// Domain, or Password according to DomPass field content
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 DomainOrPassword { get; set; }

		/// <summary>
		/// batch number for later replies matching
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte BatchNumber { get; set; }

		/// <summary>
		/// Wakup Repeater latch
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WkpRtrLim { get; set; }

		/// <summary>
		/// Number of allowed tries if not received acknowledge or timeout occurs
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte NumberOfRetries { get; set; }

		/// <summary>
		/// Time to use to set values to the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }

		/// <summary>
		/// time for identifying security settings in the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }

		/// <summary>
		/// Domain used to write security passwords
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckDomain { get; set; }

		/// <summary>
		/// master password common to all site
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword1 { get; set; }

		/// <summary>
		/// Site password common to all sites
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword2 { get; set; }
		/// <summary>
		/// Password 1
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword3 { get; set; }
		/// <summary>
		/// Password 2
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword4 { get; set; }

		/// <summary>
		/// Global time to set.This feature can be disabled inserting the QueryNewDateTime command in the queries
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }

		/// <summary>
		/// List of "reply fields" appened to the broadcast frame so that each node knows when to answer
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }

		/// <summary>
		/// download field
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte DownloadOptionalField { get { return (byte)SetOptionalFields.Download; } }

		/// <summary>
		/// timestamp of the latest know logger run
		/// </summary>
		[SerializedType(Coding.NullableDateTime01012001)]
		public DateTime? LastKnownMissionTimeStamp { get; set; }

		/// <summary>
		/// last page adress to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int TopPageNumber { get; set; }
		
		/// <summary>
		/// Mask that specify which page to omit to download
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public Byte[] PageWindowMap { get; set; }
	}

	/// <summary>
	/// Ask to a node to set an alarm task
	/// </summary>
	public class SetAlarmBatchRequest : SerializedStuct, BatchStruct
	{
		/// <summary>
		/// command code 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Command { get { return (byte)DataCommand.SET_BASE; } }

		/// <summary>
		/// Mep group 
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node sereial number to download
		/// </summary>
		[SerializedType(Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Output RF power
		/// </summary>
		[SerializedType(Coding.Byte)]
		public Range RFPower { get; set; }

		/// <summary>
		/// Number of seconds the node stay awake during a communication process
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WakeupDiration { get; set; }

		/// <summary>
		/// specify if security password or security password is currently sent in the message
		/// </summary>
		[SerializedType(Coding.Byte)]
		public DomPass DomPass { get; set; }

		/// <summary>
		/// Domain, or Password according to DomPass field content
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 DomainOrPassword { get; set; }

		/// <summary>
		/// batch number for later replies matching
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte BatchNumber { get; set; }

		/// <summary>
		/// Wakup Repeater latch
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WkpRtrLim { get; set; }

		/// <summary>
		/// Number of allowed tries if not received acknowledge or timeout occurs
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte NumberOfRetries { get; set; }

		/// <summary>
		/// Time to use to set values to the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }

		/// <summary>
		/// time for identifying security settings in the node
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }

		/// <summary>
		/// Domain used to write security passwords
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckDomain { get; set; }

		/// <summary>
		/// master password common to all site
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword1 { get; set; }

		/// <summary>
		/// Site password common to all sites
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword2 { get; set; }
		/// <summary>
		/// Password 1
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword3 { get; set; }
		/// <summary>
		/// Password 2
		/// </summary>
		[SerializedType(Coding.Integer4)]
		public UInt32 SecurityCheckPassword4 { get; set; }

		/// <summary>
		/// Global time to set.This feature can be disabled inserting the QueryNewDateTime command in the queries
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }

		/// <summary>
		/// List of "reply fields" appened to the broadcast frame so that each node knows when to answer
		/// </summary>
		[SerializedType(Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }

		/// <summary>
		/// flag indicating that this is an alarm task
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte SetAlarmOptionalField { get { return (byte)SetOptionalFields.SetAlarm; } }

		/// <summary>
		/// specific task for triggerring alarm.
		/// </summary>
		[SerializedType(Coding.Struct)]
		public AlarmTasks Task { get; set; }

		/// <summary>
		/// First alarm message 2 bytes field
		/// </summary>
		[SerializedType(Coding.ReservedBytes, 2)]
		public byte[] Alarm1Message { get { return new Byte[2]; } }
	}

	/// <summary>
	/// Ask to a node to get its revision
	/// </summary>
	public class GetNodeRevisionRequest : SerializedStuct
	{
		/// <summary>
		/// command code
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)NodeCommand.GetNodeRevision; } }

		/// <summary>
		/// MeP group
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Group { get; set; }
		/// <summary>
		/// Node serial id
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Integer3)]
		public int NodeSerialID { get; set; }

		/// <summary>
		/// Query the node to obtain its revision
		/// </summary>
		/// <param name="access">To obtain acces rights</param>
		/// <param name="TxPower">RF power output</param>
		/// <param name="nodeSerialId">Node serial Id</param>
		/// <returns>Non null value if failure, else contain the revision</returns>
		public static GetNodeRevisionAnswer Send(TempReportCore.AccessControl.Password access, ref Range TxPower, int nodeSerialId)
		{
			// fill query structure out
			GetNodeRevisionRequest q = new GetNodeRevisionRequest();
			// The serial ID goes into the frame and is also passed to the gateway as a separate
			// argument. Both must be the same node.
			q.NodeSerialID = nodeSerialId;
			// Group is always 0 for this query. TxPower is passed on by ref, so the gateway call
			// may change the caller's value.
			q.Group = 0;

			// perform test
			return Gateway.sendMessageToNode<GetNodeRevisionAnswer>(access, nodeSerialId, ref TxPower, q);
		}
	}

	/// <summary>
	/// Answer to GetNodeRevisionRequest
	/// </summary>
	public class GetNodeRevisionAnswer : NodeAnswerStuct
	{
		/// <summary>
		/// Node software revision
		/// </summary>
		[SerializedType(Coding.Struct)]
		public Revision SoftwareRevision { get; set; }

        
		/// <summary>
		/// Hardware revision
		/// </summary>
		[SerializedType(Coding.Struct)]
		public Revision HardwareRevision { get; set; }
        

		/// <summary>
		/// Node model
		/// </summary>
		[SerializedType(Coding.Byte)]
		public RFNodeType Type { get; set; }
        
		/// <summary>
		/// RSSI has no summary of its own. It sits ahead of BootloaderRevision, the only field here
		/// marked Optional.
		/// </summary>
		[SerializedType(Coding.Byte)]
		public RSSI RSSI { get; set; }

		/// <summary>
		/// Bootloader revision
		/// </summary>
		[Optional]
		[SerializedType(Coding.Struct)]
		public Revision BootloaderRevision { get; set; }

	}

	/// <summary>
	/// Ask to node to get its status
	/// </summary>
	public class GetNodeStatusRequest : SerializedStuct
	{
		/// <summary>
		/// Command code
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)NodeCommand.GetNodeStatus; } }

		/// <summary>
		/// Group MeP
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Group { get; set; }

		/// <summary>
		/// Node serial ID
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Integer3)]
		public int NodeSerialID { get; set; }

	}
    
	/// <summary>
	/// Query node status answer
	/// </summary>
	public class GetNodeStatusAnswer : NodeAnswerStuct
	{
		/// <summary>
		/// RSSI power level on node received from dongle
		/// </summary>
		[SerializedType(Coding.Byte)]
        public RSSI RSSI { get; set; }

		/// <summary>
		/// LogStat is kept as a raw byte, with no enum applied in this class.
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte LogStat { get; set; }

		/// <summary>
		/// Battery level
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public int Bvolt { get; set; }
        
		/// <summary>
		/// First sensor description
		/// </summary>
		[SerializedType(Coding.Struct)]
		public SensorStruct Sensor1 { get; set; }
        
		/// <summary>
		/// Second sensor description
		/// </summary>
		[SerializedType(Coding.Struct)]
		public SensorStruct Sensor2 { get; set; }

		/// <summary>
		/// Third sensor description
		/// </summary>
		[SerializedType(Coding.Struct)]
		public SensorStruct Sensor3 { get; set; }

		/// <summary>
		/// Number of log pages in memory
		/// </summary>
		[SerializedType(Coding.Integer2)]
		public int Pages { get; set; }

		/// <summary>
		/// Reports descriptor
		/// </summary>
		[SerializedType(Coding.Struct)]
		public RF_Reports ReportDescription { get; set; }

		/// <summary>
		/// Current node time
		/// </summary>
		[SerializedType(Coding.DateTime01012001)]
		public DateTime NodeTime { get; set; }

		/// <summary>
		/// try to get a timestamp
		/// </summary>
		[SerializedType(Coding.NullableDateTime01012001)]
		public DateTime? InfoTimeStamp { get; set; }
	}

	/// <summary>
	/// Ask to a dongle to reeturn it revision
	/// </summary>
	public class DongleGetRevisionRequest : SerializedStuct
	{
		/// <summary>
		/// Command to send
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)SyncCommand.COMM_GET_DONGLE_VERSION; } }
	}

	/// <summary>
	/// Dongle version revision answer
	/// </summary>
	public class DongleMezRevisionAnswer : SerializedStuct
	{
		/// <summary>
		/// WIFI status, 0 if dongle is not connected, 1 if its connected
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte WIFI_STATUS { get; set; }

		/// <summary>
		/// Dongle module status
		/// </summary>
		[SerializedType(Coding.Byte)]
		public byte MEZ_DESCR { get; set; }
        
		/// <summary>
		/// Hardware revision
		/// </summary>
		[SerializedType(Coding.Struct)]
        public Revision HardwareRevision { get; set; }

		/// <summary>
		/// Software revision
		/// </summary>
		[SerializedType(Coding.Struct)]
        public Revision SoftwareRevision { get; set; }

		/// <summary>
		/// Dongle MAC adress
		/// </summary>
		[SerializedType(Coding.Integer6)]
		public UInt64 MAC { get; set; }
	}

	/// <summary>
	/// Ask to a dongle to give the hardware version of its mezzanine board
	/// </summary>
	public class DongleMezRevisionRequest : SerializedStuct
	{
		/// <summary>
		/// Command to send
		/// </summary>
		[Serializer.SerializedType(Serializer.Coding.Byte)]
		public byte Command { get { return (byte)SyncCommand.COMM_GET_MEZ_HW_VERSION; } }
	}


	#endregion
	#endregion

}
