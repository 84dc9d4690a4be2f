using System;
using PrireRex;

namespace Interfaces
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Writes the exception to the TraceLog as an error of the given method.
        /// </summary>
        public static void Log(this Exception ex, string methodeName = "")
        {
            TraceLog.WriteLine(LogMessageType.Error, methodeName, ex.StackTrace ?? String.Empty, ex);
        }
    }
}
