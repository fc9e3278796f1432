/*
 * Declares a parameterless exception type that carries no message or data.
 */
using System;

namespace TempReportCore
{
    public class ReturnDeviceWarningException : Exception
    {
        public ReturnDeviceWarningException()
        {
            
        }
    }
}
