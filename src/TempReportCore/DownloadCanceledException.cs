/*
 * Exception with no message or data of its own, recognised only by its type.
 */
using System;

namespace TempReportCore
{
    public class DownloadCanceledException : Exception
    {
        public DownloadCanceledException()
            : base()
        {
        }        
    }
}
