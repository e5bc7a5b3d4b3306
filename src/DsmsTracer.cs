/*
 * Holds one process-wide logger and log-context string that Initialize sets; until then the Trace
 * and SerializedLogContext getters throw ArgumentNullException, so Initialize must run before any
 * code that logs through DsmsTracer.
 */
using System;
using LoggerInterface;

namespace DsmsHelper
{
    public class DsmsTracer
    {
        private static ILoggerInterface trace;
        private static string serializedLogContext;

        internal static ILoggerInterface Trace
        {
            get
            {
                if(trace == null)
                {
                    throw new ArgumentNullException("DsmsTracer.Initialize() not invoked prior to Trace() call. Fix this by invoking Initialize() early on.");
                }

                return trace;
            }
        }

        internal static string SerializedLogContext
        {
            get
            {
                if(serializedLogContext == null)
                {
                    throw new ArgumentNullException("DsmsTracer.Initialize() not invoked prior to Trace() call. Fix this by invoking Initialize() early on.");
                }

                return serializedLogContext;
            }
        }
        /// <summary>
        /// Each call replaces both values without checks, so passing null makes the matching getter
        /// throw again.
        /// </summary>
        public static void Initialize(ILoggerInterface logger, string logContext)
        {
            trace = logger;
            serializedLogContext = logContext;
        }
    }
}
