namespace DsmsHelper
{
    /// <summary>
    /// Settings of the periodic refresh of DsmsStorageCredentialsWinAzureStorage93, compared by value.
    /// </summary>
    public class DsmsStorageCredentialsConfig
    {
        /// <summary>
        /// Gets or sets whether a timer refreshes the storage credentials; off by default.
        /// </summary>
        public bool PeriodicRefreshEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the hours between two periodic refreshes.
        /// </summary>
        public double PollingFrequencyInHrs
        {
            get;
            set;
        } = 1;

        /// <summary>
        /// Returns a copy that later changes to this object leave alone.
        /// </summary>
        public DsmsStorageCredentialsConfig DeepCopy()
        {
            return (DsmsStorageCredentialsConfig)this.MemberwiseClone();
        }

        /// <summary>
        /// Equal when both settings are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DsmsStorageCredentialsConfig;
            return other != null &&
                   this.PeriodicRefreshEnabled == other.PeriodicRefreshEnabled &&
                   this.PollingFrequencyInHrs == other.PollingFrequencyInHrs;
        }

        /// <summary>
        /// Hash of both settings.
        /// </summary>
        public override int GetHashCode()
        {
            return System.HashCode.Combine(this.PeriodicRefreshEnabled, this.PollingFrequencyInHrs);
        }
    }
}
