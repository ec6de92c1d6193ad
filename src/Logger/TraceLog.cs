/*
 * Implements ILog by writing each message to Trace, prefixed with its level and the short name of
 * the logging type. The four methods differ only in the level text and in whether an exception is
 * added.
 */
using System;
using System.Diagnostics;

namespace Torritix.Asimov.Logger
{
    /// <summary>
    /// Writes each entry as one line to System.Diagnostics.Trace
    /// </summary>
    internal class TraceLog : ILog
    {
        private readonly string _typeName;

        public TraceLog(Type type)
        {
            _typeName = type.Name;
        }

        public void Debug(string message) => Write("DEBUG", message, null);
        public void Info(string message) => Write("INFO", message, null);
        public void Error(string message) => Write("ERROR", message, null);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private void Write(string level, string message, Exception exception)
        {
            // An exception is added after a space as its ToString text. For example, Error("x",
            // ex) from TraceLog writes "ERROR TraceLog: x " followed by the exception.
            Trace.WriteLine($"{level} {_typeName}: {message}{(exception == null ? "" : " " + exception)}");
        }
    }
}
