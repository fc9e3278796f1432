/*
 * Appends a timestamped record of an exception to a text file beside the executing assembly: the
 * caller's message, the exception text, its stack trace and any inner exception. Any failure while
 * writing is ignored.
 */
using System;
using System.IO;
using System.Reflection;

namespace TempReportCore
{
    public static class ExceptionEngine
    {
        public static void LogException(string userFriendlyMessage, System.Exception ex)
        {
            try
            {
                string exceptionDetails = "Text: " + userFriendlyMessage + "\n" + ex.ToString();

                // Path where exceptions will be saved as text file.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The file name is fixed, AppendText creates the file if it is missing, and each
                // call adds to it without any size limit.
                path = Path.Combine(path, "TempReport.Exceptions.txt");
                using (StreamWriter sw = File.AppendText(path))
                {
                    sw.WriteLine("---------------------------------------------------------------------------------------");
                    sw.WriteLine("Date : " + DateTime.Now.ToString());
                    sw.WriteLine("Details : " + exceptionDetails);

                    sw.WriteLine("StackTrace : " + ex.StackTrace);

                    if (ex.InnerException != null)
                    {
                        sw.WriteLine("InnerException : " + ex.InnerException.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // If logging fails, ignore it and continue.
            }
        }
    }
}
