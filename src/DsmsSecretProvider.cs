/*
 * Resolves secret URIs to secret values from the managed secrets held by the credential management
 * client. A single instance, created on first use of the type, initializes the client and
 * subscribes to its update event. Each lookup reads a cached ManagedSecrets snapshot, which is
 * loaded on first need and reloaded whenever the client reports an update. GetSecret dispatches on
 * path fragments in the URI to the certificate or adhoc lookup, or returns the URI itself, while
 * the storage methods search the same snapshot's storage entries. Lookups match entries by
 * authority and path, take the first version of the match, and log then rethrow failures.
 */
namespace DsmsHelper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
    using Microsoft.WindowsAzure.Storage;

    /// <summary>
    /// Dsms secret provider class.
    /// </summary>
    public class DsmsSecretProvider : ISecretProvider
    {
        /// <summary>
        /// The static initializer runs the constructor, and so client initialization, once when the
        /// type is first used; an exception there surfaces as a TypeInitializationException on that
        /// and every later access.
        /// </summary>
        private static DsmsSecretProvider instance = new DsmsSecretProvider();
        /// <summary>
        /// Snapshot shared by all lookups; it is null until the first GetManagedSecrets call
        /// succeeds, replaced on each successful reload, and left as is when a reload fails.
        /// </summary>
        private ManagedSecrets cachedManagedSecrets;
        /// <summary>
        /// Serializes loads of the snapshot; reads of the cached field outside a load take no lock.
        /// </summary>
        private readonly object clientInitializationLock = new object();

        /// <summary>
        /// Private, so the static field holds the only instance, and creating it initializes the
        /// client.
        /// </summary>
        private DsmsSecretProvider()
        {
            this.InitializeCredentialManagementClient();
        }

        /// <summary>
        /// managed secret update related event
        /// </summary>
        public event UserManagedSecretUpdateHandler UserManagedSecretUpdateEvent;

        /// <summary>
        /// Gets singleton Instance of DsmsSecretProvider class.
        /// </summary>
        public static DsmsSecretProvider Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Gets secret.
        /// </summary>
        /// <param name="secretIdentifier">Secret Uri.</param>
        /// <returns>secret value</returns>
        public string GetSecret(string secretIdentifier)
        {
            // new Uri throws UriFormatException for a relative or malformed identifier. The checks
            // below run in order and the first fragment found wins, so a URI holding both
            // /certificates/ and /adhocsecrets/ resolves as a certificate.
            Uri uri = new Uri(secretIdentifier);
            if (uri.OriginalString.IndexOf(DsmsConstants.CertificateIdentitifier, StringComparison.OrdinalIgnoreCase) > -1)
            {
                return this.GetCertificateSecret(uri);
            }

            // Storage account and SAS URIs are not resolved here; the caller gets back the URI in
            // the canonical form produced by Uri.ToString rather than the original string.
            if (uri.OriginalString.IndexOf(DsmsConstants.StorageAccountIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
            {
                return uri.ToString();
            }

            if (uri.OriginalString.IndexOf(DsmsConstants.AdhocSecretIdentitifier, StringComparison.OrdinalIgnoreCase) > -1)
            {
                return this.GetAdhocSecret(uri);
            }

            if (uri.OriginalString.IndexOf(DsmsConstants.SasIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
            {
                return uri.ToString();
            }
            else
            {
                // An identifier with none of the four fragments is logged and then rejected.
                var exception = new ArgumentException("Secret type can not be parsed from secret location: " + uri.OriginalString + ".");
                DsmsTracer.Trace.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Gets storage account object.
        /// </summary>
        /// <param name="secretIdentifier">Secret Uri.</param>
        /// <param name="endPointSuffix">storage account suffix.</param>
        /// <returns>CloudStorageAccount object.</returns>
        public CloudStorageAccount GetStorageAccount(string secretIdentifier, string endPointSuffix)
        {
            try
            {
                // Credentials come straight from the identifier through the helper class, without
                // reading the cached snapshot.
                DsmsStorageCredentialsWinAzureStorage93 storageCredentials =
                    DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(secretIdentifier);
                DsmsTracer.Trace.LogInfo("Found storage account with name " + storageCredentials.AccountName +
                    " for location " + secretIdentifier + ". Returning storage account object with suffix " + endPointSuffix + ".");

                return storageCredentials.GetCloudStorageAccount(endPointSuffix, true);
            }
            #pragma warning disable CA1031
            catch (Exception exception)
            #pragma warning restore CA1031
            {
                // The identifier and full exception text are logged, then the bare throw rethrows
                // with the original stack.
                DsmsTracer.Trace.LogError(
                    "Exception occurred while fetching the storage account object for the URI " +
                    string.Format("{0}. Exception Details: {1}", secretIdentifier, exception));
                throw;
            }
        }

        /// <summary>
        /// Gets storage accounts metadata
        /// </summary>
        /// <param name="inputString">query string</param>
        /// <returns>storage accounts metadata</returns>
        public Dictionary<string, Uri> GetStorageSecrets(string inputString)
        {
            var result = new Dictionary<string, Uri> { };
            try
            {
                 // If the storage list is null, the Where call below throws ArgumentNullException,
                 // which the catch logs and rethrows.
                 DsmsTracer.Trace.Assert(GetManagedSecrets().ManagedStorageSecrets != null, "Secret objects of type storage account specified in security configurationare not present.");
                // Matching is an ordinal, case-sensitive substring test on SourceLocation, so an
                // empty inputString selects every storage entry and a null one throws.
                foreach (var storageSecret in GetManagedSecrets().ManagedStorageSecrets.Where(x => x.SourceLocation.Contains(inputString)))
                {
                    List<string> uriParts = storageSecret.SourceLocation.Split('/').ToList();
                    // The key is the text after the last slash, e.g. a location ending in
                    // /storageaccounts/acct1 gives acct1; a trailing slash gives an empty key, and
                    // two entries with the same last segment make Add throw.
                    string resourceId = uriParts[uriParts.Count - 1];
                    DsmsTracer.Trace.LogInfo("Found storage secret URI with resource id " + resourceId +
                                             " and location " + storageSecret.SourceLocation);
                    result.Add(resourceId, new Uri(storageSecret.SourceLocation));
                }
            }
#pragma warning disable CA1031
            catch (Exception exception)
#pragma warning restore CA1031
            {
                DsmsTracer.Trace.LogException(exception, exception.Message);
                throw;
            }

            // No match is reported as ArgumentNullException naming inputString, even when
            // inputString itself was not null.
            if (result.Count == 0)
            {
                var exception = new ArgumentNullException(nameof(inputString), "storage accounts information is not present in security configuration.");
                DsmsTracer.Trace.LogException(exception);
                throw exception;
            }

            return result;
        }

        /// <summary>
        /// Gets storage account secret.
        /// </summary>
        /// <param name="secretUri">secret uri.</param>
        /// <param name="endPointSuffix">end point suffix.</param>
        /// <returns>storage account secret value.</returns>
        public string GetStorageAccountSecret(Uri secretUri, string endPointSuffix)
        {
            // Stays empty unless a storage entry matches; when several match, the last one in list
            // order wins because the loop never stops early.
            string secretValue = string.Empty;
            try
            {
                if (this.GetManagedSecrets().ManagedStorageSecrets == null)
                {
                    throw new Exception("Secret objects of type storage account specified incscfg are not present.");
                }

                foreach (ManagedStorageSecret managedStorageSecret in this.GetManagedSecrets().ManagedStorageSecrets)
                {
                    if (this.DoesSecretUriMatchSourceLocation(secretUri, managedStorageSecret.SourceLocation))
                    {
                        // Versions yields key-value pairs; First takes whichever pair its
                        // enumeration yields first and throws InvalidOperationException when there
                        // are none.
                        ManagedStorageSecertVersion managedSecretVersion = managedStorageSecret.Versions.First().Value;
                        DsmsTracer.Trace.LogInfo(
                                            "Storage secret with version:{0} found at {1}",
                                            managedSecretVersion.Version,
                                            managedStorageSecret.SourceLocation);
                        // The connection string is built from the requested URI rather than the
                        // stored source location, together with the stored key and the given
                        // suffix.
                        secretValue = DsmsUtil.GetStorageAccountConnectionString(
                            secretUri,
                            managedSecretVersion.StorageSecret,
                            endPointSuffix);
                    }
                }
            }
#pragma warning disable CA1031
            catch (Exception exception)
#pragma warning restore CA1031
            {
                // Every failure in the block, including a malformed source location or an entry
                // with no versions, is logged as not found before being rethrown.
                DsmsTracer.Trace.LogException(exception, "Secret object of type storage account not found at {0}", secretUri.OriginalString);
                throw;
            }

            // Both an unmatched URI and a match whose built string is empty end here.
            if (string.IsNullOrEmpty(secretValue))
            {
                var exception = new ArgumentException("storage account object data is not available in: " + secretUri.AbsoluteUri + ".");
                DsmsTracer.Trace.LogException(exception);
                throw exception;
            }

            return secretValue;
        }

        /// <summary>
        ///     Returns current secrets from the CredentialManagementClient as Secrets class object.
        /// </summary>
        /// <param name="renewSecrets">if set to <c>true</c> [renew secrets].</param>
        /// <returns>Secrets Object</returns>
        private ManagedSecrets GetManagedSecrets(bool renewSecrets = false)
        {
            // The null check runs outside the lock and is not repeated inside it, so threads that
            // start together on an empty cache may each load the snapshot in turn; renewSecrets
            // forces a reload regardless of the cache.
            if (this.cachedManagedSecrets == null || renewSecrets)
            {
                lock (this.clientInitializationLock)
                {
                    DsmsTracer.Trace.LogInfo("Reading managed secrets from CredentialManagementClient.");
                    ManagedSecrets managedSecrets = CredentialManagementClient.Instance.GetManagedSecrets();
                    // A null result throws before the cache is assigned, so a failed reload leaves
                    // the previous snapshot in place.
                    if (managedSecrets == null)
                    {
                        var exception = new Exception(string.Format("Dsms managed secrets are not installed. Is renewal: {0}.", renewSecrets));
                        DsmsTracer.Trace.LogException(exception);
                        throw exception;
                    }

                    this.cachedManagedSecrets = managedSecrets;
                    // Metadata is logged only after the cache has been replaced.
                    DsmsUtil.DisplayManagedSecretsMetaData(this.cachedManagedSecrets);
                }
            }

            return this.cachedManagedSecrets;
        }

        /// <summary>
        ///     Initializes the instance of CredentialManagementClient and sets up the client for dsms sdk.
        /// </summary>
        private void InitializeCredentialManagementClient()
        {
            // The client is uninitialized, the update handler is attached, and only then is the
            // client initialized, so the handler is in place before ClientInitialize runs.
            DsmsTracer.Trace.LogInfo("Uninitializing Credential ManagementClient.");
            CredentialManagementClient.Instance.ClientUninitialize();
            DsmsTracer.Trace.LogInfo("Initializing Credential ManagementClient.");
            CredentialManagementClient.Instance.ManagedSecretsUpdateEvent += (prevState, currentState) =>
            {
                // The log context is set before the callback logs anything.
                DsmsTracer.Trace.SetLogContext(DsmsTracer.SerializedLogContext);
                try
                {
                    DsmsTracer.Trace.LogInfo("Updating local cache in ManagedSecretsUpdateEvent.");
                    // The cache is reloaded before subscribers are notified, so a subscriber that
                    // calls back into the lookups reads the new snapshot; if the reload throws,
                    // subscribers are not notified at all.
                    this.GetManagedSecrets(true);
                    if (this.UserManagedSecretUpdateEvent != null)
                    {
                        this.UserManagedSecretUpdateEvent(prevState, currentState);
                    }
                }
#pragma warning disable CA1031
                catch (Exception e)
#pragma warning restore CA1031
                {
                    // Exceptions are logged and swallowed, so none propagates out of the update
                    // callback.
                    DsmsTracer.Trace.LogException(e, "Can not refresh dsms secrets. Exception: {0}.", e.Message);
                }
            };

            CredentialManagementClient.Instance.ClientInitialize();
        }

        /// <summary>
        /// Gets certificate secret.
        /// </summary>
        /// <param name="secretUri">Secret Uri.</param>
        /// <returns>secret value.</returns>
        private string GetCertificateSecret(Uri secretUri)
        {
            // Returns the thumbprint of the first version of the last matching certificate entry,
            // not the certificate itself.
            string thumbprint = string.Empty;
            try
            {
                if (this.GetManagedSecrets().ManagedCertificates == null)
                {
                    // A null certificate list throws inside the try, so it is logged by the catch
                    // below as not found.
                    throw new Exception("Secret objects of type certificate specified incscfg are not present.");
                }

                foreach (ManagedCertificate managedCertificate in this.GetManagedSecrets().ManagedCertificates)
                {
                    if (this.DoesSecretUriMatchSourceLocation(secretUri, managedCertificate.SourceLocation))
                    {
                        ManagedCertificateVersion managedCertificateVersion = managedCertificate.Versions.First().Value;

                        DsmsTracer.Trace.LogInfo(
                                            "Certificate with thumbprint:{0} and version:{1} found at {2}",
                                            managedCertificateVersion.Thumbprint,
                                            managedCertificateVersion.Version,
                                            managedCertificate.SourceLocation);
                        thumbprint = managedCertificateVersion.Thumbprint;
                    }
                }
            }
#pragma warning disable CA1031
            catch (Exception exception)
#pragma warning restore CA1031
            {
                DsmsTracer.Trace.LogException(exception, "Secret object of type certificate not found at {0}", secretUri.OriginalString);
                throw;
            }

            if (string.IsNullOrEmpty(thumbprint))
            {
                var exception = new ArgumentException("Certificate data is not available in: " + secretUri.AbsoluteUri + ".");
                DsmsTracer.Trace.LogException(exception);
                throw exception;
            }

            return thumbprint;
        }

        /// <summary>
        /// Gets adhoc secret.
        /// </summary>
        /// <param name="secretUri">Secret Uri.</param>
        /// <returns>secret value.</returns>
        private string GetAdhocSecret(Uri secretUri)
        {
            string adhocSecret = string.Empty;
            try
            {
                if (this.GetManagedSecrets().AdHocSecrets == null)
                {
                    throw new Exception("Secret objects of type adhoc specified in cscfg are not present.");
                }

                foreach (AdHocSecret adHocSecret in this.GetManagedSecrets().AdHocSecrets)
                {
                    if (this.DoesSecretUriMatchSourceLocation(secretUri, adHocSecret.SourceLocation))
                    {
                        AdHocSecertVersion adhocSecertVersion = adHocSecret.Versions.First().Value;

                        DsmsTracer.Trace.LogInfo(
                                            "Adhoc secret with version:{0} found at {1}",
                                            adhocSecertVersion.Version,
                                            adHocSecret.SourceLocation);
                        // The stored secret text is returned as is; an empty secret fails the
                        // check below just as no match does.
                        adhocSecret = adhocSecertVersion.Secret;
                    }
                }
            }
#pragma warning disable CA1031
            catch (Exception exception)
#pragma warning restore CA1031
            {
                DsmsTracer.Trace.LogException(exception, "secret object of type adhoc secret not found at {0}.", secretUri.OriginalString);
                throw;
            }

            if (string.IsNullOrEmpty(adhocSecret))
            {
                var exception = new ArgumentException("adhoc secret object data is not available in: " + secretUri.AbsoluteUri);
                DsmsTracer.Trace.LogException(exception);
                throw exception;
            }

            return adhocSecret;
        }

        /// <summary>
        /// Gets SAS secret.
        /// </summary>
        /// <param name="secretUri">Secret Uri.</param>
        /// <returns>secret value.</returns>
        private string GetStorageSasSecret(Uri secretUri)
        {
            string secretValue = string.Empty;
            try
            {
                if (this.GetManagedSecrets().ManagedStorageSecrets == null)
                {
                    throw new Exception("Secret objects of type storage account specified incscfg are not present.");
                }

                foreach (ManagedStorageSecret managedStorageSecret in this.GetManagedSecrets().ManagedStorageSecrets)
                {
                    if (this.DoesSecretUriMatchSourceLocation(secretUri, managedStorageSecret.SourceLocation))
                    {
                        ManagedStorageSecertVersion managedSecretVersion = managedStorageSecret.Versions.First().Value;
                        DsmsTracer.Trace.LogInfo(
                                            "Storage secret with version:{0} found at {1}",
                                            managedSecretVersion.Version,
                                            managedStorageSecret.SourceLocation);
                        // The value joins the account name and the stored secret with '|', e.g.
                        // acct1 and key K give acct1|K.
                        secretValue = managedStorageSecret.AccountName + "|" +
                                      managedSecretVersion.StorageSecret;
                    }
                }
            }
#pragma warning disable CA1031
            catch (Exception exception)
#pragma warning restore CA1031
            {
                DsmsTracer.Trace.LogException(exception, "Secret object of type storage SAS not found at {0}", secretUri.OriginalString);
                throw;
            }

            // Unlike the other lookups, no match returns an empty string instead of throwing.
            return secretValue;
        }

        /// <summary>
        /// Checks if source uri host and path match.
        /// </summary>
        /// <param name="secretUri">uri</param>
        /// <param name="sourceLocation">source uri in string</param>
        /// <returns>true if uri host and path match</returns>
        private bool DoesSecretUriMatchSourceLocation(Uri secretUri, string sourceLocation)
        {
            // A null or empty source location never matches, so such entries are skipped rather
            // than failing the lookup.
            if (string.IsNullOrEmpty(sourceLocation))
            {
                return false;
            }

            // new Uri throws UriFormatException on a relative or malformed source location, which
            // fails the whole lookup through the caller's catch.
            var uriInAssetObject = new Uri(sourceLocation);
            // Only path and authority are compared, both case-insensitively; scheme, query and
            // fragment are ignored. Authority drops a default port, so an https source location
            // with an explicit port 443 matches one without it.
            return secretUri.AbsolutePath.Equals(uriInAssetObject.AbsolutePath, StringComparison.OrdinalIgnoreCase) &&
                   secretUri.Authority.Equals(uriInAssetObject.Authority, StringComparison.OrdinalIgnoreCase);
        }
    }
}
