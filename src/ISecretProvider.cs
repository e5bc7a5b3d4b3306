namespace DsmsHelper
{
    using System.Collections.Generic;
    using Microsoft.WindowsAzure.Storage;

    /// <summary>
    /// Secret lookup and storage account construction by secret identifier.
    /// </summary>
    public interface ISecretProvider
    {
        /// <summary>
        /// Gets the latest secret version.
        /// </summary>
        /// <param name="secretIdentifier">The secret identifier.</param>
        /// <returns>The latest version of the secret.</returns>
        string GetSecret(string secretIdentifier);

        /// <summary>
        /// Parses the input string and returns all storage secret uri.
        /// </summary>
        Dictionary<string, System.Uri> GetStorageSecrets(string inputString);

        /// <summary>
        /// Gets the <see cref="CloudStorageAccount"/> with credential of the latest version of secret.
        /// </summary>
        /// <param name="secretIdentifier">The secret identifier.</param>
        /// <returns>The <see cref="CloudStorageAccount"/> object.</returns>
        CloudStorageAccount GetStorageAccount(string secretIdentifier, string endPointSuffix);
    }
}
