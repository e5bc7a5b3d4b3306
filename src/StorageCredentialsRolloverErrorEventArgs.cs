/*
 * Delegate types: rollover errors carry sender and exception; secret updates receive previous and
 * current states.
 */
using System;
using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;

namespace DsmsHelper
{
    public delegate void StorageCredentialsRolloverErrorEvent(object sender, Exception ex);
    public delegate void UserManagedSecretUpdateHandler(ManagedSecrets prevState, ManagedSecrets currState);
}
