/*
 * Checks DsmsStorageCredentialsWinAzureStorage93: one cached credentials object per location, the
 * errors for unusable storage entries, and the three ways new secrets reach existing credentials,
 * namely the client's file-change event, ForceUpdate, and the periodic refresh set through
 * UpdateConfigurations. Tests that must rule out the change event first call ClientUninitialize,
 * so only the path under test can apply a new file, and they restart the client in finally so
 * later tests still see changes. Each test writes its own entries through WithExtras under
 * locations that no other test uses.
 */
using System;
using System.Threading;
using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
using Microsoft.WindowsAzure.Storage;
using Xunit;
using static DsmsHelper.Tests.SecretsFixture;

namespace DsmsHelper.Tests
{
    [Collection("Dsms")]
    public class DsmsStorageCredentialsTests
    {
        private readonly SecretsFixture fixture;

        public DsmsStorageCredentialsTests(SecretsFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void OneInstancePerLocationWithDefaultOrGivenEndpoints()
        {
            this.fixture.Write(Defaults());
            var credentials = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(KeyLocation);

            // The upper-cased location returns the same object, so the cache key ignores case.
            Assert.Same(credentials, DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(KeyLocation.ToUpperInvariant()));
            // With no endpoints given, the blob endpoint is built from the account name on
            // core.windows.net.
            Assert.Equal(new Uri("https://examplestore.blob.core.windows.net/"), credentials.GetCloudStorageAccount().BlobEndpoint);
            // The endpoints are taken as passed; the asserts show the table endpoint second and
            // the queue endpoint third.
            CloudStorageAccount given = credentials.GetCloudStorageAccount(
                new Uri("https://b.example/"), new Uri("https://t.example/"), new Uri("https://q.example/"), new Uri("https://f.example/"));
            Assert.Equal(new Uri("https://t.example/"), given.TableEndpoint);
            Assert.Equal(new Uri("https://q.example/"), given.QueueEndpoint);
        }

        [Fact]
        public void UnusableEntriesThrow()
        {
            ManagedSecrets secrets = Defaults();
            secrets.ManagedStorageSecrets.Add(Storage(Host + "/storageaccounts/twice", "twice", ManagedStorageSecretType.StorageKey, Key));
            // Two locations that differ only in case both match "twice", and the test expects the
            // same ArgumentException as for a missing location.
            secrets.ManagedStorageSecrets.Add(Storage(Host + "/storageaccounts/TWICE", "twice", ManagedStorageSecretType.StorageKey, Key));
            secrets.ManagedStorageSecrets.Add(Storage(Host + "/storageaccounts/noname", null, ManagedStorageSecretType.StorageKey, Key));
            secrets.ManagedStorageSecrets.Add(Storage(Host + "/storageaccounts/unknown", "unknown", ManagedStorageSecretType.Unknown, Key));
            ManagedStorageSecret noVersions = Storage(Host + "/storageaccounts/noversions", "noversions", ManagedStorageSecretType.StorageKey, Key);
            noVersions.Versions.Clear();
            // noname has no account name, unknown has SecretType Unknown, and noversions has an
            // empty version map; each is found, but it is expected to fail with
            // CredentialManagementClientException.
            secrets.ManagedStorageSecrets.Add(noVersions);
            this.fixture.Write(secrets);

            Assert.Throws<ArgumentException>(() => DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(Host + "/storageaccounts/missing"));
            Assert.Throws<ArgumentException>(() => DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(Host + "/storageaccounts/twice"));
            Assert.Throws<CredentialManagementClientException>(() => DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(Host + "/storageaccounts/noname"));
            Assert.Throws<CredentialManagementClientException>(() => DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(Host + "/storageaccounts/unknown"));
            Assert.Throws<CredentialManagementClientException>(() => DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(Host + "/storageaccounts/noversions"));
        }

        [Fact]
        public void RolloverTakesNewKeyAndSasOrRaisesError()
        {
            const string KeyRollover = Host + "/storageaccounts/rolloverstore";
            const string SasRollover = Host + "/accountsas/adhoc/rolloversas-accountsas-read";
            this.fixture.Write(WithExtras(KeyRollover, Base64("rollover-1"), SasRollover, "sv=1&ss=b&sig=one"));
            var key = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(KeyRollover);
            var sas = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(SasRollover);
            Exception error = null;
            // Records errors that are reported through the event instead of thrown.
            key.OnErrorEvent += (sender, exception) => error = exception;

            // The client is still watching, so this rewrite reaches both credentials through its
            // change event.
            this.fixture.Write(WithExtras(KeyRollover, Base64("rollover-2"), SasRollover, "sv=1&ss=b&sig=two"));
            Assert.True(WaitFor(() => key.StorageCredentials.ExportBase64EncodedKey() == Base64("rollover-2")));
            Assert.True(WaitFor(() => sas.StorageCredentials.SASToken.Contains("sig=two")));

            ManagedSecrets broken = WithExtras(KeyRollover, Base64("rollover-3"), SasRollover, "sv=1&ss=b&sig=two");
            // Empties the versions of the key entry only, so only the key's update fails.
            broken.ManagedStorageSecrets.Find(s => s.SourceLocation == KeyRollover).Versions.Clear();
            this.fixture.Write(broken);
            Assert.True(WaitFor(() => error is CredentialManagementClientException));
            // After the failed update the key keeps rollover-2; it is neither replaced by
            // rollover-3 nor cleared.
            Assert.Equal(Base64("rollover-2"), key.StorageCredentials.ExportBase64EncodedKey());
        }

        [Fact]
        public void ForceUpdateTakesCurrentSecretsNow()
        {
            const string KeyForced = Host + "/storageaccounts/forcedstore";
            const string SasForced = Host + "/accountsas/adhoc/forcedsas-accountsas-read";
            this.fixture.Write(WithExtras(KeyForced, Base64("forced-1"), SasForced, "sv=1&ss=b&sig=one"));
            var key = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(KeyForced);
            var sas = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(SasForced);
            // Stops the client's polling so the rewrite below can arrive only through ForceUpdate.
            CredentialManagementClient.Instance.ClientUninitialize();
            try
            {
                this.fixture.Write(WithExtras(KeyForced, Base64("forced-2"), SasForced, "sv=1&ss=b&sig=two"));
                // ForceUpdate is expected to apply the file before it returns, so the asserts need
                // no WaitFor.
                DsmsStorageCredentialsWinAzureStorage93.ForceUpdate();

                Assert.Equal(Base64("forced-2"), key.StorageCredentials.ExportBase64EncodedKey());
                Assert.Contains("sig=two", sas.StorageCredentials.SASToken);
            }
            finally
            {
                // Restarts watching from the file as it is now, for later tests.
                CredentialManagementClient.Instance.ClientInitialize();
            }
        }

        [Fact]
        public void PeriodicRefreshRunsOnlyWhileOn()
        {
            const string KeyTimer = Host + "/storageaccounts/timerstore";
            this.fixture.Write(WithExtras(KeyTimer, Base64("timer-1")));
            var key = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(KeyTimer);
            // With the client stopped, only the periodic refresh can pick up timer-2.
            CredentialManagementClient.Instance.ClientUninitialize();
            try
            {
                this.fixture.Write(WithExtras(KeyTimer, Base64("timer-2")));
                DsmsStorageCredentialsWinAzureStorage93.UpdateConfigurations(
                    new DsmsStorageCredentialsConfig { PeriodicRefreshEnabled = true, PollingFrequencyInHrs = 0.2 / 3600 });
                Assert.True(WaitFor(() => key.StorageCredentials.ExportBase64EncodedKey() == Base64("timer-2")));

                DsmsStorageCredentialsWinAzureStorage93.UpdateConfigurations(
                    new DsmsStorageCredentialsConfig { PeriodicRefreshEnabled = false, PollingFrequencyInHrs = 0.2 / 3600 });
                // Lets a refresh that had already begun finish before the file changes again.
                Thread.Sleep(500);
                this.fixture.Write(WithExtras(KeyTimer, Base64("timer-3")));
                Thread.Sleep(1000);
                // With refresh off and the client stopped, timer-3 has no way in, so the key stays
                // timer-2.
                Assert.Equal(Base64("timer-2"), key.StorageCredentials.ExportBase64EncodedKey());
            }
            finally
            {
                // Restores the default settings, refresh off and one hour, so later tests run
                // without periodic refresh.
                DsmsStorageCredentialsWinAzureStorage93.UpdateConfigurations(new DsmsStorageCredentialsConfig());
                CredentialManagementClient.Instance.ClientInitialize();
            }
        }

        /// <summary>
        /// Defaults plus a storage key named extrastore and, when sasLocation is given, a SAS named
        /// extrasas; the default entries stay, so other tests' locations remain readable.
        /// </summary>
        private static ManagedSecrets WithExtras(string keyLocation, string key, string sasLocation = null, string sas = null)
        {
            ManagedSecrets secrets = Defaults();
            secrets.ManagedStorageSecrets.Add(Storage(keyLocation, "extrastore", ManagedStorageSecretType.StorageKey, key));
            if (sasLocation != null)
            {
                secrets.ManagedStorageSecrets.Add(Storage(sasLocation, "extrasas", ManagedStorageSecretType.SasKey, sas));
            }

            return secrets;
        }
    }
}
