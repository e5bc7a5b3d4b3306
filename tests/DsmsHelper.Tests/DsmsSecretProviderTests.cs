/*
 * Checks DsmsSecretProvider against the secrets file that SecretsFixture writes: lookups of
 * certificates, ad hoc secrets and storage locations, connection strings and storage accounts
 * built on a given endpoint suffix, and the update event raised after the file changes. Every test
 * shares the one fixture and the static provider, and the constructor rewrites the default secrets
 * first, so entries an earlier test added are gone before each test starts. Tests that rewrite the
 * file poll with WaitFor instead of expecting the new value at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
using Microsoft.WindowsAzure.Storage;
using Xunit;
using static DsmsHelper.Tests.SecretsFixture;

namespace DsmsHelper.Tests
{
    /// <summary>
    /// Shares the single SecretsFixture with DsmsStorageCredentialsTests.
    /// </summary>
    [Collection("Dsms")]
    public class DsmsSecretProviderTests
    {
        private readonly SecretsFixture fixture;
        /// <summary>
        /// Instance is static, so the handler added in UpdateRefreshesCacheBeforeRaisingEvent is
        /// removed in a finally to keep it from firing in later tests.
        /// </summary>
        private readonly DsmsSecretProvider provider = DsmsSecretProvider.Instance;

        public DsmsSecretProviderTests(SecretsFixture fixture)
        {
            this.fixture = fixture;
            // Resets the file to the defaults, whatever extra entries an earlier test wrote.
            fixture.Write(Defaults());
        }

        [Fact]
        public void StartupResetsAndStartsClientAndFirstReadLogsMetadata()
        {
            // The fixture caught this while reading a secret before the file existed; the expected
            // message says the secrets are not installed.
            Assert.Contains("not installed", this.fixture.StartupError.Message);
            Assert.Contains("Uninitializing Credential ManagementClient.", this.fixture.Logger.Messages);
            Assert.Contains("Initializing Credential ManagementClient.", this.fixture.Logger.Messages);

            this.provider.GetSecret(CertLocation);
            // The first read is expected to log each certificate numbered from 1, with its
            // thumbprint.
            Assert.Contains(this.fixture.Logger.Messages, m => m.Contains("Managed Certificate No:1]") && m.Contains(Thumbprint));
        }

        [Fact]
        public void CertificateGivesFirstVersionThumbprint()
        {
            // The upper-cased location still matches, so lookup ignores case; version 7, listed
            // first in Defaults, wins over version 6 and its "OLDER" thumbprint.
            Assert.Equal(Thumbprint, this.provider.GetSecret(CertLocation.ToUpperInvariant()));
            Assert.Throws<ArgumentException>(() => this.provider.GetSecret(Host + "/certificates/missing"));
        }

        [Fact]
        public void AdhocSecretGivesFirstVersion()
        {
            // Adhoc lists version 2 first, so "api-token" is expected rather than
            // "older-api-token".
            Assert.Equal("api-token", this.provider.GetSecret(AdhocLocation));
            Assert.Throws<ArgumentException>(() => this.provider.GetSecret(Host + "/adhocsecrets/missing"));
        }

        [Fact]
        public void StorageAndSasLocationsComeBackAndUnknownKindThrows()
        {
            // Storage key and SAS locations give back the location string itself, not the key or
            // token.
            Assert.Equal(KeyLocation, this.provider.GetSecret(KeyLocation));
            Assert.Equal(SasLocation, this.provider.GetSecret(SasLocation));
            Assert.Throws<ArgumentException>(() => this.provider.GetSecret(Host + "/keys/unknown"));
        }

        [Fact]
        public void StorageSecretsAreKeyedByResourceId()
        {
            // The prefix matches examplestore and backupstore; plainstore has another host, so it
            // is left out.
            Dictionary<string, Uri> secrets = this.provider.GetStorageSecrets(Host + "/storageaccounts/");

            Assert.Equal(new[] { "backupstore", "examplestore" }, secrets.Keys.OrderBy(k => k));
            Assert.Equal(new Uri(KeyLocation), secrets["examplestore"]);
            // A prefix that matches nothing is expected to throw rather than give an empty
            // dictionary.
            Assert.Throws<ArgumentNullException>(() => this.provider.GetStorageSecrets("/nothing/"));
        }

        [Fact]
        public void ConnectionStringsForKeyAndSas()
        {
            Assert.Equal(
                "DefaultEndpointsProtocol=https;AccountName=examplestore;AccountKey=" + Key + ";EndpointSuffix=core.chinacloudapi.cn",
                this.provider.GetStorageAccountSecret(new Uri(KeyLocation), "core.chinacloudapi.cn"));
            // Sas has ss=bq, so blob and queue endpoints are built from the account name and the
            // suffix, and the token loses its leading question mark.
            Assert.Equal(
                "BlobEndpoint=https://examplesas.blob.core.windows.net/;QueueEndpoint=https://examplesas.queue.core.windows.net/;SharedAccessSignature=" + Sas.TrimStart('?'),
                this.provider.GetStorageAccountSecret(new Uri(SasLocation), "core.windows.net"));
        }

        [Fact]
        public void ConnectionStringErrors()
        {
            // PlainHostLocation is not on the dsms host; the noss SAS has no ss parameter, so no
            // service endpoint can be derived for it.
            Assert.Contains("Invalid secret host", Assert.Throws<Exception>(() => this.provider.GetStorageAccountSecret(new Uri(PlainHostLocation), "core.windows.net")).Message);
            Assert.Contains("Invalid SAS token", Assert.Throws<ArgumentException>(() => this.provider.GetStorageAccountSecret(new Uri(NoServicesSasLocation), "core.windows.net")).Message);
            Assert.Throws<ArgumentException>(() => this.provider.GetStorageAccountSecret(new Uri(Host + "/storageaccounts/missing"), "core.windows.net"));
        }

        [Fact]
        public void StorageAccountHoldsManagedSecretOnSuffix()
        {
            CloudStorageAccount account = this.provider.GetStorageAccount(KeyLocation, "core.chinacloudapi.cn");
            Assert.Equal(Key, account.Credentials.ExportBase64EncodedKey());
            // The key account's blob endpoint is the account name, "blob", then the given suffix.
            Assert.Equal(new Uri("https://examplestore.blob.core.chinacloudapi.cn/"), account.BlobEndpoint);

            Assert.Contains("sio=j4zkdaB7sUUc", this.provider.GetStorageAccount(SasLocation, "core.windows.net").Credentials.SASToken);
        }

        [Fact]
        public void UpdateRefreshesCacheBeforeRaisingEvent()
        {
            const string RotatingLocation = Host + "/adhocsecrets/rotating";
            ManagedSecrets secrets = Defaults();
            secrets.AdHocSecrets.Add(Adhoc(RotatingLocation, "token-1"));
            this.fixture.Write(secrets);
            // Waits until token-1 is served, so the handler added below sees only the next change.
            Assert.True(WaitFor(() => this.TryGetSecret(RotatingLocation) == "token-1"));

            // Each event records the current state's secret and what the provider returns inside the handler.
            var seen = new ConcurrentQueue<string>();
            // The handler reads through the provider, so "token-2|token-2" shows that the provider
            // already returned the new secret while the event was being raised.
            UserManagedSecretUpdateHandler handler = (previous, current) =>
                seen.Enqueue(current.AdHocSecrets.Last().Versions.First().Value.Secret + "|" + this.provider.GetSecret(RotatingLocation));
            this.provider.UserManagedSecretUpdateEvent += handler;
            try
            {
                // Index 1 is the rotating entry added above; Adhoc puts version 2 first, so
                // token-2 is the expected latest.
                secrets.AdHocSecrets[1] = Adhoc(RotatingLocation, "token-2");
                this.fixture.Write(secrets);
                Assert.True(WaitFor(() => seen.Contains("token-2|token-2")));
                Assert.Equal("token-2", this.provider.GetSecret(RotatingLocation));
            }
            finally
            {
                this.provider.UserManagedSecretUpdateEvent -= handler;
            }
        }

        /// <summary>
        /// Turns the ArgumentException for a location not yet known into null so WaitFor can keep
        /// checking.
        /// </summary>
        private string TryGetSecret(string location)
        {
            try
            {
                return this.provider.GetSecret(location);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
