/*
 * Holds shared string constants. Some are path fragments that classify secret URIs by type. Others
 * are composite format strings that build storage connection strings from an account name, a key
 * or signature, and an endpoint suffix.
 */
namespace DsmsHelper
{
    public class DsmsConstants
    {
        /// <summary>
        /// These slash-delimited fragments are matched as case-insensitive substrings anywhere in a
        /// secret URI's original string.
        /// </summary>
        public const string StorageAccountIdentifier = "/storageaccounts/";

        public const string CertificateIdentitifier = "/certificates/";

        public const string AdhocSecretIdentitifier = "/adhocsecrets/";

        public const string SasIdentifier = "/accountsas/adhoc/";

        public const string StorageAccountKeyFormat = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";

        public const string EndpointSuffixPattern = ";EndpointSuffix={0}";

        public const string StorageAccountSASFormat = "SharedAccessSignature={0}";

        public const string BlobEndPointFormat = "BlobEndpoint=https://{0}.blob.{1}/;";

        public const string FileEndPointFormat = "FileEndpoint=https://{0}.file.{1}/;";

        public const string QueueEndPointFormat = "QueueEndpoint=https://{0}.queue.{1}/;";

        public const string TableEndPointFormat = "TableEndpoint=https://{0}.table.{1}/;";

        public const string PreEndpointString = "dsms.dsms.";

        public const string PublicAzureEndpoint = "core.windows.net";

        public const string DsmsSettingPrefix = "Security|";

        public const string TestDsmsEndpointPrefix = "https://test-secretstore.example/secrets";
    }
}
