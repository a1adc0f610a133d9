using System;
using Serilog;

namespace FENRAVO.SerilogAbstraction
{
    /// <summary>
    /// Writes the library's log events to Serilog's static logger.
    /// </summary>
    public static class Logger
    {
        public static void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Log.Error(exception, messageTemplate, propertyValues);
        }
    }
}
