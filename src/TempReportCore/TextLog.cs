/*
 * Appends timestamped text lines to dongle.messages.txt under the configured message log folder,
 * doing nothing when no folder is set and swallowing any I/O error.
 */
using System;
using System.IO;

namespace TempReportCore
{
    public static class TextLog
    {
        public static void Write(string lines)
        {
            try
            { 
                if (String.IsNullOrEmpty(Settings.MessageLogsPath))
                    return;

                // The lock serialises writers in this process so lines from concurrent calls do
                // not interleave.
                lock (Locker)
                {
                    string filename = System.IO.Path.Combine(Settings.MessageLogsPath, "dongle.messages.txt");
                    if (!File.Exists(filename))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(filename));
                        using (var fs = File.Create(filename)) { }
                    }
                        
                    using (StreamWriter swriter = File.AppendText(filename))
                    {
                        // Each '\n'-separated piece gets its own local-time stamp, e.g. "a\nb"
                        // writes two stamped lines.
                        foreach (var item in lines.Split('\n'))
                        {
                            swriter.WriteLine(String.Format("{0:dd.MM.yyyy HH:mm:ss.fff}", DateTime.Now) + " " + item);
                        }
                        swriter.Flush();
                        swriter.Close();
                    }
                }
            }
            catch (Exception) { }
        }
        static Object Locker = new Object();
    }
}
