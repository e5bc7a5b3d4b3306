// Stand-in for the client library of the machine's secrets service: only the members DsmsHelper calls.
using System;
using System.IO;

namespace Microsoft.WindowsAzure.Security.CredentialsManagement.Client
{
    /// <summary>
    /// Client that hands out the managed secrets and reports their changes.
    /// </summary>
    public interface ICredentialManagementClient
    {
        /// <summary>
        /// Raised with the previous and the current secrets when the secrets change.
        /// </summary>
        event Action<ManagedSecrets, ManagedSecrets> ManagedSecretsUpdateEvent;

        /// <summary>
        /// Gets the client's own log.
        /// </summary>
        TextWriter Logger { get; }

        /// <summary>
        /// Gets the current secrets, or null when none are installed.
        /// </summary>
        ManagedSecrets GetManagedSecrets();
    }
}
