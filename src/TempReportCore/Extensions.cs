/*
 * Extension helpers: one turns a MeasurementPeriod into its length in seconds, and the other two
 * render a byte array as uppercase hex text, optionally with a space after each byte.
 */
using System;
using System.Text;
using TempReport.API;
using Classes;

namespace TempReportCore
{
    public static class Extensions
    {
        /// <summary>
        /// SensorIsNotLogged maps to 0 seconds and every other listed period to its length in
        /// seconds, e.g. _15_Min gives 15 × 60 = 900; any value without a case falls through to the
        /// exception below.
        /// </summary>
        public static int MeasurementPeriodToSeconds(this MeasurementPeriod period)
        {
            switch (period)
            {
                case MeasurementPeriod.SensorIsNotLogged: return 0;
                case MeasurementPeriod._1_Sec: return 1;
                case MeasurementPeriod._2_Sec: return 2;
                case MeasurementPeriod._5_Sec: return 5;
                case MeasurementPeriod._10_Sec: return 10;
                case MeasurementPeriod._15_Sec: return 15;
                case MeasurementPeriod._30_Sec: return 30;
                case MeasurementPeriod._1_Min: return 60;
                case MeasurementPeriod._2_Min: return 120;
                case MeasurementPeriod._5_Min: return 300;
                case MeasurementPeriod._10_Min: return 600;
                case MeasurementPeriod._15_Min: return 900;
                case MeasurementPeriod._30_Min: return 1800;
                case MeasurementPeriod._1_Hour: return 3600;
                case MeasurementPeriod._2_Hours: return 7200;
                case MeasurementPeriod._6_Hours: return 21600;
            }
            throw new Exception("Wrong MeasurementPeriod value = " + period);
        }

        public static string ToHexString(this byte[] array)
        {
            return ToHexString(array, false);
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, e.g. {0x0A, 0xFF} gives "0AFF", or "0A FF "
        /// with spaces, including a trailing one.
        /// </summary>
        public static string ToHexString(byte[] array, bool isWithSpace)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder(array.Length * 2);
            foreach (byte b in array)
            {
                if (isWithSpace)
                    hex.AppendFormat("{0:X2} ", b);
                else
                    hex.AppendFormat("{0:X2}", b);
            }
            return hex.ToString();
        }
    }
}
