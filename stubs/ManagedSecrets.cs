// Stand-in for the client library of the machine's secrets service: the secrets it hands out.
// Versions are keyed by version number in the order read; callers take the first as the latest.
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.WindowsAzure.Security.CredentialsManagement.Client
{
    /// <summary>
    /// All secrets managed for this machine.
    /// </summary>
    public class ManagedSecrets
    {
        public List<ManagedCertificate> ManagedCertificates { get; set; }

        public List<ManagedStorageSecret> ManagedStorageSecrets { get; set; }

        public List<AdHocSecret> AdHocSecrets { get; set; }
    }

    /// <summary>
    /// A certificate and its versions.
    /// </summary>
    public class ManagedCertificate
    {
        public string SourceLocation { get; set; }

        public StoreLocation StoreLocation { get; set; }

        public StoreName StoreName { get; set; }

        public Dictionary<uint, ManagedCertificateVersion> Versions { get; set; }
    }

    /// <summary>
    /// One version of a certificate.
    /// </summary>
    public class ManagedCertificateVersion
    {
        public uint Version { get; set; }

        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// Kind of a storage secret.
    /// </summary>
    public enum ManagedStorageSecretType
    {
        Unknown,
        StorageKey,
        SasKey
    }

    /// <summary>
    /// A storage account key or SAS and its versions.
    /// </summary>
    public class ManagedStorageSecret
    {
        public string SourceLocation { get; set; }

        public string AccountName { get; set; }

        public ManagedStorageSecretType SecretType { get; set; }

        public Dictionary<uint, ManagedStorageSecertVersion> Versions { get; set; }
    }

    /// <summary>
    /// One version of a storage secret.
    /// </summary>
    public class ManagedStorageSecertVersion
    {
        public uint Version { get; set; }

        public string StorageSecret { get; set; }
    }

    /// <summary>
    /// An ad hoc secret and its versions.
    /// </summary>
    public class AdHocSecret
    {
        public string SourceLocation { get; set; }

        public string SecretType { get; set; }

        public Dictionary<uint, AdHocSecertVersion> Versions { get; set; }
    }

    /// <summary>
    /// One version of an ad hoc secret.
    /// </summary>
    public class AdHocSecertVersion
    {
        public uint Version { get; set; }

        public string Secret { get; set; }
    }
}
