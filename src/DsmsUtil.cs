/*
 * Turns a storage secret and the URI it was fetched from into an Azure Storage connection string,
 * and writes a readable summary of managed certificates, storage secrets and ad-hoc secrets to the
 * log. Both methods log through DsmsTracer.Trace, so DsmsTracer.Initialize must have run first or
 * that property throws. The URI text decides the format: one marker selects an account-key string,
 * another selects a SAS string with one endpoint per service the token allows.
 */
using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LoggerInterface;

namespace DsmsHelper
{
    internal class DsmsUtil
    {
        public static string GetStorageAccountConnectionString(Uri secretUri, string storageSecret, string endpointSuffix)
        {
            try
            {
                // case 1 check if dsms
                string host = secretUri.Host;
                // The host must contain DsmsConstants.PreEndpointString; any other host is logged
                // and rejected before the path is examined.
                if (host.IndexOf(DsmsConstants.PreEndpointString) == -1)
                {
                    // invalid uri.
                    DsmsTracer.Trace.LogError("Invalid secret host {0} found. Does not contain {1} substring.", host, DsmsConstants.PreEndpointString);
                    throw new Exception("Invalid secret host found.");
                }

                // case 2 uri contain accountsas/storageSecert

                if (secretUri.OriginalString.IndexOf(DsmsConstants.StorageAccountIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // storage account key
                    var accountName = secretUri.Segments[secretUri.Segments.Length - 1];
                    DsmsTracer.Trace.LogInfo("Storage Account Name:{0}, Endpoint:{1}", accountName, endpointSuffix);

                    // Account-key strings always use HTTPS, and the account name is the last path
                    // segment of the secret URI.
                    var storageAccountConnectionString = $"DefaultEndpointsProtocol={Uri.UriSchemeHttps};AccountName={accountName};AccountKey={storageSecret}";

                    // EndpointSuffix is added only when the suffix differs, ignoring case, from
                    // DsmsConstants.PublicAzureEndpoint, so the public cloud keeps the library
                    // default.
                    if (String.Compare(endpointSuffix, DsmsConstants.PublicAzureEndpoint,ignoreCase: true) != 0) // default is core.windows.net
                    {
                        storageAccountConnectionString += $";EndpointSuffix={endpointSuffix}";
                    }

                    return storageAccountConnectionString;
                }
                else if (secretUri.OriginalString.IndexOf(DsmsConstants.SasIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // get account name
                    var uriSegment = secretUri.Segments[secretUri.Segments.Length - 1];
                    // The account name is the last segment with everything from "-accountsas"
                    // onward removed, ignoring case; a segment "mystore-accountsas" yields
                    // "mystore". If the segment lacks that text, Remove throws and the outer catch
                    // logs and rethrows.
                    var accountName = uriSegment.Remove(uriSegment.IndexOf("-accountsas", StringComparison.OrdinalIgnoreCase));

                    // The SAS is split on '&' and the first piece containing "ss=" supplies the
                    // allowed-service letters after its first three characters; with
                    // "sv=x&ss=bt&sig=y" that gives "bt".
                    var secretSplit = storageSecret.Split('&');
                    string sasServices = null; // ss part of SAS contains information on allowed services blob, table, queue and file
                    foreach (var item in secretSplit)
                    {
                        if (item.Contains("ss="))
                        {
                            sasServices = item.Trim().Substring(3);
                            break;
                        }
                    }

                    // A token with no ss piece cannot say which endpoints to list, so it is logged
                    // and rejected.
                    if (sasServices == null)
                    {
                        ArgumentException e = new ArgumentException("Invalid SAS token. Cannot generate connection string.");
                        DsmsTracer.Trace.LogException(e);
                        throw e;
                    }

                    // Each service letter adds an HTTPS endpoint built from account name, service
                    // and suffix, each ending in ';'; "bt" with suffix core.windows.net yields
                    // only BlobEndpoint and TableEndpoint.
                    string connectionString = string.Empty;
                    if (sasServices.Contains("b"))
                    {
                        connectionString += $"BlobEndpoint={Uri.UriSchemeHttps}://{accountName}.blob.{endpointSuffix}/;";
                    }

                    if (sasServices.Contains("f"))
                    {
                        connectionString += $"FileEndpoint={Uri.UriSchemeHttps}://{accountName}.file.{endpointSuffix}/;";
                    }

                    if (sasServices.Contains("q"))
                    {
                        connectionString += $"QueueEndpoint={Uri.UriSchemeHttps}://{accountName}.queue.{endpointSuffix}/;";
                    }

                    if (sasServices.Contains("t"))
                    {
                        connectionString += $"TableEndpoint={Uri.UriSchemeHttps}://{accountName}.table.{endpointSuffix}/;";
                    }

                    // The token comes last with any leading '?' removed, so the value is the bare
                    // query text.
                    connectionString += $"SharedAccessSignature={storageSecret.TrimStart('?')}";

                    return connectionString;
                }                
                else
                {
                    // this should not happen. We already checked for storage secert identifier before making the call.
                    ArgumentException e = new ArgumentException("Secret type can not be parsed from secret location: " + secretUri.OriginalString + ". Not a valid storage secret Uri.");
                    DsmsTracer.Trace.LogException(e);
                    throw e;
                }
                
            }
            catch(Exception e)
            {
                // Errors from the branches above were already logged there; this catch logs them
                // again and rethrows with the original stack.
                DsmsTracer.Trace.LogException(e, "Something went wrong while forming connection string {0}.", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Logs three blocks in turn, certificates, storage secrets, then ad-hoc secrets, reusing
        /// sb and clearing it between them so each log entry holds one block.
        /// </summary>
        public static void DisplayManagedSecretsMetaData(ManagedSecrets managedSecrets)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // With null input nothing is appended and the final log call writes an empty
                // entry.
                if (managedSecrets != null)
                {
                    var managedCertificates = managedSecrets.ManagedCertificates;
                    if (managedCertificates == null || managedCertificates.Count == 0)
                    {
                        sb.Append("Did not find any managed certificates.");
                    }
                    else
                    {
                        //Certificates
                        int cd = 0;
                        foreach (var entry in managedCertificates)
                        {
                            sb.Append($"Managed Certificate No:{++cd}]\n");
                            sb.Append(
                                    "Source Location:" + entry.SourceLocation + ", " +
                                    $"Store Location:{entry.StoreLocation}, " +
                                    "Store Name:" + entry.StoreName + "\n"
                                );

                            sb.Append("Versions: \n");
                            // Each version is read through its Value; certificate versions add
                            // thumbprints, while the other sections print only version numbers.
                            foreach (var kvp in entry.Versions)
                            {
                                ManagedCertificateVersion item = kvp.Value;
                                sb.Append(
                                    $"Version:{item.Version}, " +
                                    "Thumbprint:" + item.Thumbprint + " \n");
                            }

                        }
                    }
                    DsmsTracer.Trace.LogInfo(sb.ToString());
                    sb.Clear();

                    var managedStorageSecrets = managedSecrets.ManagedStorageSecrets;
                    // Storage secrets
                    if (managedStorageSecrets == null || managedStorageSecrets.Count == 0)
                    {
                        sb.Append("Did not find any managed storage secrets.");
                    }
                    else
                    {
                        int sc = 0;
                        foreach (var entry in managedStorageSecrets)
                        {
                            sb.Append($"Managed Storage Secret No:{++sc} \n");
                            sb.Append(
                                    "Account Name:" + entry.AccountName + ", " +
                                    $"Type:{entry.SecretType}, " +
                                    "SourceLocation:" + entry.SourceLocation + " \n"
                                );

                            sb.Append("Versions: \n");
                            foreach (var kvp in entry.Versions)
                            {
                                // Version numbers are appended without separators, so versions 1
                                // and 2 print as "V: 1V: 2".
                                sb.Append($"V: {kvp.Value.Version}");
                            }

                        }
                    }
                    DsmsTracer.Trace.LogInfo(sb.ToString());

                    sb.Clear();
                    // Ad-hoc secrets
                    var adHocSecrets = managedSecrets.AdHocSecrets;
                    if (adHocSecrets == null || adHocSecrets.Count == 0)
                    {
                        sb.Append("Did not find any managed adhoc secrets.");
                    }
                    else
                    {
                        int sc = 0;
                        foreach (var entry in adHocSecrets)
                        {
                            sb.Append($"Managed AdHoc Secrets No:{++sc} \n");
                            sb.Append(
                                    $"Identity Name:{entry.SecretType}, " +
                                    "SourceLocation:" + entry.SourceLocation + " \n"
                                );

                            sb.Append("Versions: \n");
                            foreach (var kvp in entry.Versions)
                            {
                                sb.Append($"V: {kvp.Value.Version}");
                            }
                        }
                    }
                }
                // This writes the ad-hoc block, since the earlier blocks were logged and cleared.
                DsmsTracer.Trace.LogInfo(sb.ToString());

            }
            catch (Exception e)
            {
                // Failures while reading metadata are only logged and not rethrown, so displaying
                // it never stops the caller.
                DsmsTracer.Trace.LogException(e, "Exception {0} occured while reading secrets metadata.", e.Message);
            }
            finally
            {
                sb.Clear();
            }  
            
        }
    }
}
