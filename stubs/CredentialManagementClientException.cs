// Stand-in for the client library of the machine's secrets service: its exception.
using System;

namespace Microsoft.WindowsAzure.Security.CredentialsManagement.Client
{
    /// <summary>
    /// Error of the credential management client.
    /// </summary>
    public class CredentialManagementClientException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public CredentialManagementClientException(string message)
            : base(message)
        {
        }
    }
}
