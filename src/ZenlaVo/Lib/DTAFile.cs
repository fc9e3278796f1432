/*
 * Writes a logged series of readings to a stream as line-based text: a fixed header, the device
 * symbol and serial, the rate, the point count, the log start time, a 16-bit checksum, the comment
 * lines ended by a marker, and then one indexed, rounded line per reading. DTAChecksum adds the
 * rounded readings, the numeric header fields and the UTF-8 byte sums of the header strings and
 * comments into one ushort.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace ZenlaVo.Lib
{
    public static class DTAFile
    {
        public static void Save(Stream stream, double[] data, int rate, string serialString, string[] comments, DateTime timeOfLog, string DTASymbol)
        {
            // Disposing the writer flushes it and also closes the caller's stream.
            using (StreamWriter sw = new StreamWriter(stream))
            {
                sw.WriteLine("#DL SOFTWARE#");
                sw.Write(DTASymbol);  //device type symbol
                sw.WriteLine(serialString); //serial number

                 

                KeyValuePair<int, string> rateInfo = Utilities.TranslateSeconds(rate);
                sw.WriteLine(rateInfo.Value);
                sw.WriteLine(rateInfo.Key);  //reading rate in secs

                int numOfPoints = 0;

                if (data != null)
                {
                    numOfPoints = data.Length;
                }

                sw.WriteLine(numOfPoints);   //num of points in this sample
                sw.WriteLine(timeOfLog.Year);
                sw.WriteLine(timeOfLog.Month);
                sw.WriteLine(timeOfLog.Day);
                //time log started

                sw.WriteLine(timeOfLog.Hour);
                sw.WriteLine(timeOfLog.Minute);
                sw.WriteLine(timeOfLog.Second);

                // The checksum is written before the comments, but it already includes their byte
                // sums.
                sw.WriteLine(DTAChecksum(data, rate, serialString, comments, timeOfLog, numOfPoints, DTASymbol)); //checksum for fidelity

                foreach (string str in comments)
                {
                    sw.WriteLine(str);
                }
                sw.WriteLine("#Endcom");




                // Readings are numbered from 1, so the first line reads like "1 3.46".
                int idx = 1;

                if (data != null)
                {
                    foreach (double d in data)
                    {
                        sw.Write(idx++);
                        sw.Write(' ');
                        // Rounding before the "0.##" format gives 3.456 as "3.46", 2.5 as "2.5"
                        // and 3.0 as "3".
                        sw.WriteLine(Math.Round(d, 2).ToString("0.##", Utilities.getNumberInfo()));
                    }
                }
            }

        }

        /// <summary>
        /// Adds the UTF-8 bytes of a string, so "AB" gives 65+66=131. A null string gives 0.
        /// </summary>
        private static int DTAStringChecksum(string str)
        {
            if (str == null)
            {
                return 0;
            }
            else
            {
                int sum = 0;

                byte[] bytes = Encoding.UTF8.GetBytes(str);

                foreach (byte b in bytes)
                {
                    sum += b;
                }

                return sum;
            }

        }


        public static ushort DTAChecksum(double[] data, int rate, string serialString, string[] comments, DateTime timeOfLog, int numOfPoints, string DTASymbol)
        {

            float nums = 0;



            // Only numOfPoints items are read, so Save's count of 0 for null data skips the array.
            for (var i = 0; i < numOfPoints; i++)
            {
                nums += (float)Math.Round(data[i], 2);   //floating point truncation problem if we don't round here
            }

            // For the readings 1.234 and 2.5, the rounded sum is 3.73, which truncates to 3. Only
            // its low 16 bits are kept.
            ushort checkSum = (ushort)((short)((int)nums & 0xffff));   //chk on all points

            // Each term is cast back to ushort, so the running total keeps only 16 bits.
            checkSum += (ushort)numOfPoints;
            checkSum += (ushort)((short)timeOfLog.Year);
            checkSum += (ushort)((short)timeOfLog.Month);
            checkSum += (ushort)((short)timeOfLog.Day);
            checkSum += (ushort)((short)timeOfLog.Hour);
            checkSum += (ushort)((short)timeOfLog.Minute);
            checkSum += (ushort)((short)timeOfLog.Second);

            KeyValuePair<int, string> rateInfo = Utilities.TranslateSeconds(rate);
            checkSum += (ushort)((short)rateInfo.Key);
            checkSum += (ushort)DTAStringChecksum(rateInfo.Value);
            checkSum += (ushort)DTAStringChecksum(DTASymbol);
            checkSum += (ushort)DTAStringChecksum(serialString);

            foreach (string str in comments)
            {
                checkSum += (ushort)DTAStringChecksum(str);
            }

            return checkSum < 0 ? (ushort)(-checkSum) : checkSum;
        }


    }
}
