using System;

namespace Torritix.Asimov.Logger
{
    /// <summary>
    /// Hands out the loggers of the library's classes and routes a line to the caller's logger
    /// when one is given
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets the logger of a class
        /// </summary>
        /// <param name="type">The class that logs</param>
        /// <returns>A logger that writes to System.Diagnostics.Trace</returns>
        public static ILog GetLogger(Type type)
        {
            return new TraceLog(type);
        }

        /// <summary>
        /// Runs the log action on the custom logger when one is given, else on the class's own logger
        /// </summary>
        /// <param name="customLogger">The caller's logger, can be null</param>
        /// <param name="logger">The class's own logger</param>
        /// <param name="log">The lines to write</param>
        public static void CustomLog(ILog customLogger, ILog logger, Action<ILog> log)
        {
            log(customLogger ?? logger);
        }
    }
}
