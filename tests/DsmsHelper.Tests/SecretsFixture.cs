/*
 * Sets up what both test classes share: a secrets file in a fresh temporary folder, named through
 * the client's DSMS_MANAGED_SECRETS_FILE setting; the DsmsHelper tracer writing to a
 * RecordingLogger; and the provider started before that file exists. Tests build the file's
 * content from Defaults, Storage and Adhoc, replace it with Write, and then use WaitFor until the
 * change shows. Test parallelization is off for the whole assembly because every test shares the
 * one file, the process environment and the static provider.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using DsmsHelper;
using LoggerInterface;
using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DsmsHelper.Tests
{
    /// <summary>
    /// Gives both test classes one SecretsFixture, created once for all tests in the collection.
    /// </summary>
    [CollectionDefinition("Dsms")]
    public class DsmsCollection : ICollectionFixture<SecretsFixture>
    {
    }

    /// <summary>
    /// Starts the provider as a caller does, before the secrets file exists, then writes the file.
    /// Each test writes the secrets it needs; the default entries stay the same in every write.
    /// </summary>
    public class SecretsFixture
    {
        public const string Host = "https://tests-dsms.dsms.core.windows.net";
        public const string CertLocation = Host + "/certificates/webcert";
        public const string AdhocLocation = Host + "/adhocsecrets/apitoken";
        public const string KeyLocation = Host + "/storageaccounts/examplestore";
        public const string SecondKeyLocation = Host + "/storageaccounts/backupstore";
        public const string SasLocation = Host + "/accountsas/adhoc/examplesas-accountsas-read";
        public const string PlainHostLocation = "https://plain.example.net/storageaccounts/plainstore";
        public const string NoServicesSasLocation = Host + "/accountsas/adhoc/noss-accountsas-read";
        public const string Thumbprint = "03622D3C2EADC6B8640BCC3D9A75AEA91BDD278E";
        /// <summary>
        /// Starts with '?' and has ss=bq; the connection-string test expects the '?' trimmed and
        /// both the blob and queue endpoints.
        /// </summary>
        public const string Sas = "?sv=2018-03-28&ss=bq&srt=sco&sp=rl&sig=c2lnbmF0dXJl";
        /// <summary>
        /// A valid Base64 string, as storage account keys must be; the tests compare it with
        /// ExportBase64EncodedKey.
        /// </summary>
        public static readonly string Key = Base64("examplestore-key-1");

        /// <summary>
        /// Uses the same enum converter as the client, so SecretType round-trips.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// A GUID-named folder keeps separate runs apart; the constructor creates the folder
        /// because Write's temporary file needs it.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "dsms-tests-" + Guid.NewGuid().ToString("N"), "ManagedSecrets.json");

        public SecretsFixture()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.path));
            // The client reads this variable on each file read, so setting it once for the process
            // points every read at this file.
            Environment.SetEnvironmentVariable(CredentialManagementClient.SecretsFileSetting, this.path);
            // Logger is initialized before the constructor body runs, so the startup messages are
            // recorded for the startup test.
            DsmsTracer.Initialize(this.Logger, "tests");
            try
            {
                // Reads while the file is still missing, as a caller that starts before any
                // secrets are installed; the exception is kept for the startup test.
                DsmsSecretProvider.Instance.GetSecret(CertLocation);
            }
            catch (Exception exception)
            {
                this.StartupError = exception;
            }

            this.Write(Defaults());
        }

        public RecordingLogger Logger { get; } = new RecordingLogger();

        public Exception StartupError { get; }

        public static string Base64(string text)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        }

        public static ManagedStorageSecret Storage(string location, string accountName, ManagedStorageSecretType type, string secret)
        {
            return new ManagedStorageSecret
            {
                SourceLocation = location,
                AccountName = accountName,
                SecretType = type,
                Versions = new Dictionary<uint, ManagedStorageSecertVersion> { [1] = new ManagedStorageSecertVersion { Version = 1, StorageSecret = secret } },
            };
        }

        /// <summary>
        /// Lists version 2 first; version 1 carries an "older-" prefix, so taking the wrong version
        /// shows up in the asserted value.
        /// </summary>
        public static AdHocSecret Adhoc(string location, string secret)
        {
            return new AdHocSecret
            {
                SourceLocation = location,
                SecretType = "Text",
                Versions = new Dictionary<uint, AdHocSecertVersion>
                {
                    [2] = new AdHocSecertVersion { Version = 2, Secret = secret },
                    [1] = new AdHocSecertVersion { Version = 1, Secret = "older-" + secret },
                },
            };
        }

        /// <summary>
        /// PlainHostLocation and NoServicesSasLocation are always present, so the error tests fail
        /// on their content, not on lookup.
        /// </summary>
        public static ManagedSecrets Defaults()
        {
            return new ManagedSecrets
            {
                ManagedCertificates = new List<ManagedCertificate>
                {
                    new ManagedCertificate
                    {
                        SourceLocation = CertLocation,
                        Versions = new Dictionary<uint, ManagedCertificateVersion>
                        {
                            [7] = new ManagedCertificateVersion { Version = 7, Thumbprint = Thumbprint },
                            [6] = new ManagedCertificateVersion { Version = 6, Thumbprint = "OLDER" },
                        },
                    },
                },
                AdHocSecrets = new List<AdHocSecret> { Adhoc(AdhocLocation, "api-token") },
                ManagedStorageSecrets = new List<ManagedStorageSecret>
                {
                    Storage(KeyLocation, "examplestore", ManagedStorageSecretType.StorageKey, Key),
                    Storage(SecondKeyLocation, "backupstore", ManagedStorageSecretType.StorageKey, Base64("backupstore-key")),
                    Storage(SasLocation, "examplesas", ManagedStorageSecretType.SasKey, Sas),
                    Storage(PlainHostLocation, "plainstore", ManagedStorageSecretType.StorageKey, Key),
                    Storage(NoServicesSasLocation, "noss", ManagedStorageSecretType.SasKey, "sv=2018-03-28&sig=abc"),
                },
            };
        }

        /// <summary>
        /// Waits, bounded, for a change that arrives through the client's watching.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Bounded at 10 seconds and checked every 50 ms; returns false rather than throwing,
            // so the caller's Assert.True reports the timeout.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }

        /// <summary>
        /// Replaces the secrets file in one move, as a whole.
        /// </summary>
        public void Write(ManagedSecrets secrets)
        {
            File.WriteAllText(this.path + ".tmp", JsonSerializer.Serialize(secrets, JsonOptions));
            // The move with overwrite replaces the file in one step, so the polling client never
            // sees a partly written file.
            File.Move(this.path + ".tmp", this.path, true);
        }
    }

    public class RecordingLogger : ILoggerInterface
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public void LogInfo(string format, params object[] args)
        {
            // Formats only when there are arguments, so a message containing braces is recorded
            // unchanged.
            this.Messages.Enqueue(args.Length == 0 ? format : string.Format(format, args));
        }

        public void LogError(string format, params object[] args)
        {
            this.LogInfo(format, args);
        }

        public void LogException(Exception exception, string format = null, params object[] args)
        {
            // Records only the exception's message; the format and its arguments are dropped.
            this.Messages.Enqueue(exception.Message);
        }

        public void Assert(bool condition, string message)
        {
        }

        public void SetLogContext(string logContext)
        {
        }
    }
}
