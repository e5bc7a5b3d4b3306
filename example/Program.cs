using System;
using DsmsHelper;
using LoggerInterface;

namespace DsmsHelperExample
{
    /// <summary>
    /// Prints the secret at the location in the first argument; for a storage key or SAS location
    /// also its connection string and the blob endpoint of its storage account.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Takes the location and an optional endpoint suffix; returns non-zero on an error.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: <location> [endpoint suffix]");
                return 2;
            }

            string location = args[0];
            string endpointSuffix = args.Length > 1 ? args[1] : DsmsConstants.PublicAzureEndpoint;
            DsmsTracer.Initialize(new ConsoleLogger(), "example");
            try
            {
                DsmsSecretProvider provider = DsmsSecretProvider.Instance;
                Console.WriteLine("Secret: " + provider.GetSecret(location));
                if (location.IndexOf(DsmsConstants.StorageAccountIdentifier, StringComparison.OrdinalIgnoreCase) > -1 ||
                    location.IndexOf(DsmsConstants.SasIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    Console.WriteLine("Connection string: " + provider.GetStorageAccountSecret(new Uri(location), endpointSuffix));
                    Console.WriteLine("Blob endpoint: " + provider.GetStorageAccount(location, endpointSuffix).BlobEndpoint);
                }

                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Error: " + exception.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// Writes the library's log to the standard error stream.
    /// </summary>
    public class ConsoleLogger : ILoggerInterface
    {
        private string logContext = string.Empty;

        /// <summary>
        /// Writes an informational message.
        /// </summary>
        public void LogInfo(string format, params object[] args)
        {
            this.Write("INFO", format, args);
        }

        /// <summary>
        /// Writes an error message.
        /// </summary>
        public void LogError(string format, params object[] args)
        {
            this.Write("ERROR", format, args);
        }

        /// <summary>
        /// Writes an exception and its message.
        /// </summary>
        public void LogException(Exception exception, string format = null, params object[] args)
        {
            this.Write("ERROR", (format == null ? string.Empty : Format(format, args) + " ") + exception.Message);
        }

        /// <summary>
        /// Writes the message when the condition is false.
        /// </summary>
        public void Assert(bool condition, string message)
        {
            if (!condition)
            {
                this.Write("ASSERT", message);
            }
        }

        /// <summary>
        /// Sets the context written before each message.
        /// </summary>
        public void SetLogContext(string logContext)
        {
            this.logContext = logContext;
        }

        private void Write(string level, string format, params object[] args)
        {
            Console.Error.WriteLine("[{0}] {1} {2}", this.logContext, level, Format(format, args));
        }

        /// <summary>
        /// A message with no arguments is taken as it is, so braces in it need no escaping.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            return args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
