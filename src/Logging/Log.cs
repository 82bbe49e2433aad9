using System;
using System.Diagnostics;

namespace DRAVEVIO.Robotics.Paint.Logging
{
    /// <summary>
    /// Writes one line a message to the trace listeners.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// How serious a message is
        /// </summary>
        public enum Severity
        {
            Debug,
            Information,
            Warning,
            Error
        }

        /// <summary>
        /// Writes a message with its severity.
        /// </summary>
        /// <param name="severity">The severity</param>
        /// <param name="message">The message</param>
        public static void Msg(Severity severity, string message)
        {
            Trace.WriteLine(String.Format("{0}: {1}", severity, message));
        }

        /// <summary>
        /// Writes an exception with its type, message and stack trace as an error.
        /// </summary>
        /// <param name="exception">The exception</param>
        public static void Exception(Exception exception)
        {
            Msg(Severity.Error, String.Format("{0}: {1} {2}", exception.GetType(), exception.Message, exception.StackTrace));
        }
    }
}
