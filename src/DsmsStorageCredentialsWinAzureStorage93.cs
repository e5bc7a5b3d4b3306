namespace DsmsHelper
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Auth;



    /// <summary>
    /// DsmsStorageCredentials wrapping WA SDK's StorageCredentials.
    /// </summary>
    public class DsmsStorageCredentialsWinAzureStorage93
    {
        /// <summary>
        /// Raised only from the secrets update callback when applying a changed secret fails, so a
        /// caller can see that the credentials kept their old value.
        /// </summary>
        public event StorageCredentialsRolloverErrorEvent OnErrorEvent;

        /// <summary>
        /// One instance per source location, matched without regard to case, so two spellings of
        /// one location share one set of credentials.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DsmsStorageCredentialsWinAzureStorage93> CredentialsCache =
            new ConcurrentDictionary<string, DsmsStorageCredentialsWinAzureStorage93>(
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The value timers read as never firing.
        /// </summary>
        private static readonly TimeSpan InfiniteTimeSpan = System.Threading.Timeout.InfiniteTimeSpan;
        #region static members
        /// <summary>
        /// Used to get and cache dsms storage credentials
        /// </summary>
        private static ICredentialManagementClient managedSecretsClient = CredentialManagementClient.Instance;
        /// <summary>
        /// Shared by every instance; created on first start and set to null when periodic refresh
        /// is turned off.
        /// </summary>
        private static System.Timers.Timer timer;
        /// <summary>
        /// Starts from default settings; only UpdateConfigurations replaces it, with a copy, so
        /// later changes to the caller's object have no effect here.
        /// </summary>
        private static DsmsStorageCredentialsConfig configurations  = new DsmsStorageCredentialsConfig();
        #endregion

        #region instance members
        /// <summary>
        /// Source location of the keyvault secret
        /// </summary>
        private readonly string sourceLocation;

        /// <summary>
        /// default endpoint
        /// </summary>
        private readonly string defaultEndpoint;

        #endregion
        #region Initialize
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceLocation">keyvault secret identifier</param>
        private DsmsStorageCredentialsWinAzureStorage93(string sourceLocation)
        {
            // Whitespace is rejected here, while the public factory rejects only null and empty,
            // so a blank location fails here.
            if (string.IsNullOrWhiteSpace(sourceLocation))
            {
                throw new ArgumentNullException("sourceLocation");
            }

            this.sourceLocation = sourceLocation;
            string accountName;

            ManagedStorageSecretType type;
            // Throws when the secrets service holds no entry, several entries, no account name, an
            // unknown type or an empty latest version for this location, so no instance is ever
            // cached in a half-built state.
            var secret = this.GetStorageSecertForSourceLocation(sourceLocation, out accountName, out type);
            // Null when the host has no ".dsms." part or does not parse; the account built from it
            // then has no endpoint suffix.
            this.defaultEndpoint = GetDefaultEndpointFromSourceLocation(sourceLocation);
            this.AccountName = accountName;

            // A SAS secret builds token credentials with no account name, while a storage key is
            // paired with the account name.
            switch (type)
            {
                case ManagedStorageSecretType.SasKey:
                    this.StorageCredentials = new StorageCredentials(secret);
                    break;
                case ManagedStorageSecretType.StorageKey:
                    this.StorageCredentials = new StorageCredentials(accountName, secret);
                    break;
                default:
                    throw new CredentialManagementClientException("The storage secret type is unknown.");
            }

            // OnSecretsUpdate event hooked uo with OnSecretsUpdate method, that gets called when StorageCredentials get updated.
            managedSecretsClient.ManagedSecretsUpdateEvent += OnSecretsUpdate;
        }

        /// <summary>
        /// The handler is a delegate on this instance held by the client's event, so while
        /// subscribed the instance stays reachable and this finalizer cannot run before the static
        /// cache drops it.
        /// </summary>
        ~DsmsStorageCredentialsWinAzureStorage93()
        {
            CredentialManagementClient.Instance.ManagedSecretsUpdateEvent -= OnSecretsUpdate;
        }
        #endregion
        #region Public Properties / Methods

        /// <summary>
        /// Identify storage credentials in the cache or create if it does not exist
        /// There is one storage credential object per sourceLocation
        /// </summary>
        /// <param name="sourceLocation">keyvault secret identifier</param>
        /// <returns>DsmsStorageCredentials</returns>
        public static DsmsStorageCredentialsWinAzureStorage93 GetStorageCredentials(string sourceLocation)
        {
            if (string.IsNullOrEmpty(sourceLocation))
            {
                throw new ArgumentNullException(nameof(sourceLocation));
            }

            // The factory subscribes to updates, so it runs under the lock: only one instance is
            // ever built for a location.
            lock (CredentialsCache)
            {
                return CredentialsCache.GetOrAdd(
                    sourceLocation, 
                    (sl)=>new DsmsStorageCredentialsWinAzureStorage93(sl));
            }
        }

        /// <summary>
        /// Gets the underlying storage credentials.
        /// </summary>
        public StorageCredentials StorageCredentials
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the SourceLocation of the storage secret
        /// </summary>
        public string SourceLocation
        {
            get
            {
                return this.sourceLocation;
            }
        }

        public string AccountName
        {
            get;
            private set;
        }

        /// <summary>
        /// Updates the DsmsStorageCredentialsConfig. It restart the worker thread, if there was any change in Dsms Storage Credentials configurations.
        /// </summary>
        /// <param name="newConfig">The new Dsms Storage Credentials configurations</param>
        public static void UpdateConfigurations(DsmsStorageCredentialsConfig newConfig)
        {
            // Nothing changes when the new settings are equal to the current ones, so repeating a
            // call leaves the timer running as it was.
            if (!configurations.Equals(newConfig))
            {
                configurations = newConfig.DeepCopy();
                // Starts or stops the refresh timer to match the new settings.
                Poll();
            }
        }

        /// <summary>
        /// Forces to update the StorageCredentils
        /// </summary>
        public static void ForceUpdate()
        {
            // Runs on the caller's thread, and any exception from the refresh reaches the caller.
            UpdateStorageCredentials();
        }

        public CloudStorageAccount GetCloudStorageAccount(bool useHttps = true)
        {
            return new CloudStorageAccount(this.StorageCredentials, this.AccountName, this.defaultEndpoint, useHttps);
        }
        
        public CloudStorageAccount GetCloudStorageAccount(Uri blobEndpoint, Uri tableEndpoint, Uri queueEndpoint, Uri fileEndpoint)
        {
            // The SDK constructor takes queue before table, so the arguments are reordered to
            // match it.
            return new CloudStorageAccount(this.StorageCredentials, blobEndpoint, queueEndpoint, tableEndpoint, fileEndpoint);
        }

        public CloudStorageAccount GetCloudStorageAccount(string endpointSuffix, bool useHttps)
        {
            return new CloudStorageAccount(this.StorageCredentials, this.AccountName, endpointSuffix, useHttps);
        }

        #endregion
        #region Private Methods


        private static void Poll()
        {
            if (configurations.PeriodicRefreshEnabled)
            {
                startWorker();
            }
            else
            {
                stopWorker();
            }
        }

        /// <summary>
        /// Starts the worker thread for the refreshing the storage credentials.
        /// </summary>
        private static void startWorker()
        {
            // The Elapsed handler is attached only when the timer is created, so restarting an
            // existing timer does not fire the callback twice.
            if (timer == null)
            {
                timer = new System.Timers.Timer();
                timer.Elapsed          += timerCallback;
            }
            // Fires once per start; the callback starts it again, so refreshes cannot overlap.
            // With 2 hours set, the interval is 7,200,000 ms.
            timer.AutoReset             = false;
            timer.Interval              = TimeSpan.FromHours(configurations.PollingFrequencyInHrs).TotalMilliseconds;
            timer.Enabled               = true;
        }

        /// <summary>
        /// Stops the worker thread periodiocally refreshing the storage credentials.
        /// </summary>
        private static void stopWorker()
        {
            if (timer!= null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Invokes the UpdateStorageCredentials method
        /// </summary>
        /// <param name="state"></param>
        /// <param name="e"></param>
        private static void timerCallback(object state, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                UpdateStorageCredentials();
                // On success Start is called here and again in finally; starting a running timer
                // again is harmless.
                timer.Start();
            }
            // cm client excetions can be ignored.
            catch (CredentialManagementClientException exp)
            {
                // Only credential service errors are logged here; other exceptions are not caught
                // and leave through the timer thread once the timer is started again.
                managedSecretsClient.Logger.WriteLine($"Exception caught from periodic refresh: {exp.Message}");
            }
            finally
            {
                try
                {
                    // even if we face exceptions while checking for storage secrets updates, 
                    // start the timer again to periodically call UpdateStorageCredentials
                    timer.Start();
                }
                catch(Exception exp)
                {
                    // this must not happen.
                    managedSecretsClient.Logger.WriteLine($"Exception encountered when trying to schedule the next run for PeriodicRefresh of storage secrets: {exp.Message}");
                }
            }

        }
        
        /// <summary>
        /// Gets the latest ManagedSecret - calls into the ManagedSecretsClient
        /// Iterates all the ManagedSecrets (even if there is just one per account)
        /// and updates the underlying StorageCredential associated with the secret.
        /// </summary>
        private static void UpdateStorageCredentials()
        {
            managedSecretsClient.Logger.WriteLine("UpdateStorageCredentials Invoked: Will check and refresh for storage secrets updates");
            ManagedSecrets state = managedSecretsClient.GetManagedSecrets();

            foreach (var storageSecret in state.ManagedStorageSecrets)
            {
                var sourceLocation = storageSecret.SourceLocation;
                ManagedStorageSecretType type;
                string accountName;
                uint secretVersion;
                var secret  = GetStorageSecretForSourceLocation(state, sourceLocation, out accountName, out type, out secretVersion);
                // Adds an instance for every location the service returns, not only those a caller
                // asked for, so every managed storage secret gets subscribed.
                var dsms = GetStorageCredentials(sourceLocation);
                managedSecretsClient.Logger.Write($"Getting or Adding secret with sourcelocation: {sourceLocation} to the cache");

                switch (type)
                {
                    case ManagedStorageSecretType.SasKey:
                        // A SAS is replaced only when the text changes, while a storage key below
                        // is always written again.
                        if (!dsms.StorageCredentials.SASToken.Equals(secret, StringComparison.Ordinal))
                        {
                            dsms.StorageCredentials.UpdateSASToken(secret);
                            managedSecretsClient.Logger.WriteLine($"SAS with sourcelocation {sourceLocation} has been updated");
                        }
                        break;

                    case ManagedStorageSecretType.StorageKey:
                        dsms.StorageCredentials.UpdateKey(secret);
                        managedSecretsClient.Logger.WriteLine($"Storage key with sourcelocation {sourceLocation} has been updated");
                        break;

                    default:
                        // Stops the loop, so locations after an unknown type are not refreshed in
                        // this pass.
                        throw new CredentialManagementClientException("Unable to infer the type of storage credential for sourcelocation: " + sourceLocation);
                }
                
            }
        }

        /// <summary>
        /// Extract the full secret out of the <paramref name="managedSecrets"/> instance for 
        /// a given <paramref name="sourceLocation"/>
        /// </summary>
        /// <param name="managedSecrets">An instance of <see cref="ManagedSecrets"/></param>
        /// <param name="sourceLocation">The sourcelocation of the secret</param>
        /// <param name="accountName">The accounting name associated with the secret</param>
        /// <param name="type">The type of the connection string secret</param>
        /// <param name="version">The version of the secret</param>
        /// <returns>The full secret</returns>
        private static string GetStorageSecretForSourceLocation(ManagedSecrets managedSecrets, string sourceLocation, out string accountName,out ManagedStorageSecretType type,out uint version)
        {
            // Stays at the maximum whenever the method throws before reading the real version.
            version = UInt32.MaxValue;

            if (managedSecrets == null || (managedSecrets.ManagedStorageSecrets == null))
            {
                throw new ArgumentException("The instance has no managed storage secrets.", nameof(managedSecrets));
            }

            // The query is lazy, so Any, Count and First each run it again over the collection.
            var storageSecrets = managedSecrets.ManagedStorageSecrets.Where(s => sourceLocation.Equals(s.SourceLocation, StringComparison.OrdinalIgnoreCase));
            if (!storageSecrets.Any())
            {
                throw new ArgumentException($"The instance has no managed storage secrets for the source location. sourceLocation: {sourceLocation}", nameof(sourceLocation));
            }

            if (storageSecrets.Count() > 1)
            {
                throw new ArgumentException($"The instance has too many managed storage secrets for the source location. sourceLocation: {sourceLocation}", nameof(sourceLocation));
            }

            var secretEntry = storageSecrets.First();
            if (string.IsNullOrWhiteSpace(secretEntry.AccountName))
            {
                throw new CredentialManagementClientException($"The storage secret for sourceLocation: {sourceLocation} has no account name.");
            }

            if (secretEntry.SecretType == ManagedStorageSecretType.Unknown)
            {
                throw new CredentialManagementClientException($"The storage secret type is unknown. sourceLocation: {sourceLocation}, accountName: {secretEntry.AccountName}");
            }

            if (secretEntry.Versions == null || secretEntry.Versions.Count == 0)
            {
                throw new CredentialManagementClientException($"The storage secret for source location has no versions of secrets. sourceLocation: {sourceLocation}, accountName: {secretEntry.AccountName}");
            }

            // The first entry in Versions is taken as the latest version, so this depends on the
            // order the client returns.
            var secretversion = secretEntry.Versions.First();
            if (secretversion.Value == null || string.IsNullOrWhiteSpace(secretversion.Value.StorageSecret))
            {
                throw new CredentialManagementClientException($"The storage secret for the latest version is null. sourceLocation: {sourceLocation}, accountName: {secretEntry.AccountName}, version: {secretversion.Value?.Version.ToString() ?? "unknown"}");
            }

            version = secretversion.Key;
            accountName = secretEntry.AccountName;
            type = secretEntry.SecretType;
            return secretversion.Value.StorageSecret;
        }



        private static string GetDefaultEndpointFromSourceLocation(string sourceLocation)
        {
            const string DsmsDomain = ".dsms.";
            try
            {
                Uri sourceLoc = new Uri(sourceLocation);

                int index = sourceLoc.Host.IndexOf(DsmsDomain);
                // Keeps everything after ".dsms." in the host, for example
                // "acct.dsms.core.windows.net" gives "core.windows.net".
                return index != -1 ? sourceLoc.Host.Substring(index + DsmsDomain.Length) : null;
            }
            catch (Exception exp)
            {
                managedSecretsClient.Logger.WriteLine("Extracting default endpoint from sourceLocation: {0}, threw exception: {1}", sourceLocation , exp.ToString());
                return null;
            }
        }


        /// <summary>
        /// Handles the secret update event.
        /// </summary>
        /// <param name="previous">The previous state</param>
        /// <param name="current">The current state</param>
        private void OnSecretsUpdate(ManagedSecrets previous, ManagedSecrets current)
        {
            // Runs on the client's event thread; every error is caught and passed on through
            // OnErrorEvent rather than thrown back to the client.
            try
            {
                // Get the storage secert of underlying StorageCredentials from the current
                // state and update the storage credential with it.
                ManagedStorageSecretType type;
                string accountName;
                uint secretVersion;

                // Every instance runs this for each update event, even when a different location
                // changed.
                var secret = DsmsStorageCredentialsWinAzureStorage93.GetStorageSecretForSourceLocation(current, this.sourceLocation, out accountName, out type, out secretVersion);
                switch (type)
                {
                    case ManagedStorageSecretType.SasKey:
                        this.StorageCredentials.UpdateSASToken(secret);
                        break;

                    case ManagedStorageSecretType.StorageKey:
                        this.StorageCredentials.UpdateKey(secret);
                        break;

                    default:
                        throw new CredentialManagementClientException("The callback returned an invalid type for storage secret with sourceLocation: " + this.sourceLocation);
                }

                managedSecretsClient.Logger.WriteLine("Secrets Updated - DsmsStorageCredential for sourceLocation: {0} with secretVersion: {1}", sourceLocation, secretVersion);
            }
            catch (Exception exception)
            {
                managedSecretsClient.Logger.WriteLine("Processing storage secrets returned on callback for sourceLocation: {0}, threw exception: {1}", 
                    sourceLocation, 
                    exception.ToString());
                OnErrorEvent?.Invoke(this, exception);
            }
        }


        /// <summary>
        /// Gets the latest ManagedSecret - calls into the ManagedSecretsClient
        /// Extracts the key needed for the underlying Storage Credentials
        /// from the latest secret.
        /// </summary>
        /// <returns>String containing a SAS or key</returns>
        private string GetStorageSecertForSourceLocation(string sourceLocation, out string accountName, out ManagedStorageSecretType type)
        {
            // get the latest ManagedSecret state from the cache
            ManagedSecrets state = managedSecretsClient.GetManagedSecrets();
            //from the state, pull the latest secret for this storage credential's source location
            uint secretVersion;
            return DsmsStorageCredentialsWinAzureStorage93.GetStorageSecretForSourceLocation(state, sourceLocation, out accountName, out type, out secretVersion);
        }

        #endregion
    }
}
