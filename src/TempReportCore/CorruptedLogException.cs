/*
 * Exception that carries only a caller-supplied message and no other data.
 */
using System;

namespace TempReportCore
{
    public class CorruptedLogException : Exception
    {
        public CorruptedLogException(string message)
            : base(message)
        {
        }        
    }
}
