using System;

namespace Torritix.Asimov.Logger
{
    /// <summary>
    /// A logger that the library writes its lines to; a caller may pass its own.
    /// </summary>
    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }
}
