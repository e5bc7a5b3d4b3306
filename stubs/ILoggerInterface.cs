// Stand-in for the logging interface of the larger program: only the members DsmsHelper calls.
// Callers implement it and hand it to DsmsTracer.Initialize.
using System;

namespace LoggerInterface
{
    /// <summary>
    /// Logger that DsmsHelper writes its messages to.
    /// </summary>
    public interface ILoggerInterface
    {
        /// <summary>
        /// Logs an informational message, formatted with the given arguments.
        /// </summary>
        void LogInfo(string format, params object[] args);

        /// <summary>
        /// Logs an error message, formatted with the given arguments.
        /// </summary>
        void LogError(string format, params object[] args);

        /// <summary>
        /// Logs an exception, with an optional message formatted with the given arguments.
        /// </summary>
        void LogException(Exception exception, string format = null, params object[] args);

        /// <summary>
        /// Logs the message when the condition is false.
        /// </summary>
        void Assert(bool condition, string message);

        /// <summary>
        /// Sets the context that later messages are logged under.
        /// </summary>
        void SetLogContext(string logContext);
    }
}
