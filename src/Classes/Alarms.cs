/*
 * Enumerations for alarm settings: which input an alarm watches, the averaging ratio and bit flags
 * showing which of two alarms has fired. Each member carries a display Description.
 */
using System;
using System.ComponentModel;

namespace Classes
{
	public enum AlarmSource
	{
		[Description("Battery")] Battery,
		[Description("Sensor 1")] Sensor1,
		[Description("Sensor 2")] Sensor2,
		[Description("Sensor 3")] Sensor3
	}

	public enum Averaging
	{
		[Description("No Averaging")] NoAveraging = 0,
		[Description("1/2")] OneOf2,
		[Description("1/4")] OneOf4,
		[Description("1/8")] OneOf8,
		[Description("1/16")] OneOf16,
		[Description("1/32")] OneOf32,
		[Description("1/64")] OneOf64,
		[Description("1/128")] OneOf128
	}

	/// <summary>
	/// Values are powers of two, so both alarms firing combine to 3.
	/// </summary>
	[Flags]
	public enum AlarmFlags
	{
		[Description("Is Alarm 1 Triggered")]
		IsAlarm1Triggered = 1,
		[Description("Is Alarm 2 Triggered")]
		IsAlarm2Triggered = 2
	}
}
