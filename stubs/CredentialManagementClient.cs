// Stand-in for the client library of the machine's secrets service. It reads the secrets from the
// JSON file named by the setting DSMS_MANAGED_SECRETS_FILE and, once started, polls that file and
// reports each change that reads whole.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Microsoft.WindowsAzure.Security.CredentialsManagement.Client
{
    /// <summary>
    /// Credential management client of this machine.
    /// </summary>
    public class CredentialManagementClient : ICredentialManagementClient
    {
        /// <summary>
        /// Name of the environment variable that holds the path of the secrets file.
        /// </summary>
        public const string SecretsFileSetting = "DSMS_MANAGED_SECRETS_FILE";

        private const int PollIntervalInMs = 200;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() }
        };

        private static readonly CredentialManagementClient instance = new CredentialManagementClient();

        private readonly object pollLock = new object();
        private Timer pollTimer;
        private string lastText;
        private ManagedSecrets lastState;

        private CredentialManagementClient()
        {
        }

        /// <summary>
        /// Raised with the previous and the current secrets when the secrets file changes.
        /// </summary>
        public event Action<ManagedSecrets, ManagedSecrets> ManagedSecretsUpdateEvent;

        /// <summary>
        /// Gets the client of this process.
        /// </summary>
        public static CredentialManagementClient Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Gets the client's log, the console.
        /// </summary>
        public TextWriter Logger
        {
            get
            {
                return Console.Out;
            }
        }

        /// <summary>
        /// Reads the secrets file; null when the setting is unset or the file is missing.
        /// </summary>
        public ManagedSecrets GetManagedSecrets()
        {
            return Parse(ReadSecretsFile());
        }

        /// <summary>
        /// Starts watching the secrets file, from its content now.
        /// </summary>
        public void ClientInitialize()
        {
            lock (this.pollLock)
            {
                this.lastText = ReadSecretsFile();
                this.lastState = TryParse(this.lastText);
                this.pollTimer = new Timer(state => this.Poll(), null, PollIntervalInMs, PollIntervalInMs);
            }
        }

        /// <summary>
        /// Stops watching the secrets file.
        /// </summary>
        public void ClientUninitialize()
        {
            lock (this.pollLock)
            {
                this.pollTimer?.Dispose();
                this.pollTimer = null;
            }
        }

        private static string ReadSecretsFile()
        {
            string path = Environment.GetEnvironmentVariable(SecretsFileSetting);
            try
            {
                return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : File.ReadAllText(path);
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static ManagedSecrets Parse(string text)
        {
            return text == null ? null : JsonSerializer.Deserialize<ManagedSecrets>(text, JsonOptions);
        }

        private static ManagedSecrets TryParse(string text)
        {
            try
            {
                return Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private void Poll()
        {
            if (!Monitor.TryEnter(this.pollLock))
            {
                return;
            }

            try
            {
                // A missing, unchanged or half-written file raises nothing; it is read again at the next poll.
                string text = ReadSecretsFile();
                if (this.pollTimer == null || text == null || text == this.lastText)
                {
                    return;
                }

                ManagedSecrets current = TryParse(text);
                if (current == null)
                {
                    return;
                }

                ManagedSecrets previous = this.lastState;
                this.lastText = text;
                this.lastState = current;
                this.ManagedSecretsUpdateEvent?.Invoke(previous, current);
            }
            finally
            {
                Monitor.Exit(this.pollLock);
            }
        }
    }
}
