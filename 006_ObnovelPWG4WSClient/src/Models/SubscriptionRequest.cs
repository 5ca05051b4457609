namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// Gets a subscription from a device from a serial number
    /// </summary>
    public class SubscriptionRequest
    {
        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// The signature file of the request
        /// </summary>
        public FileWS Signature { get; set; } = new FileWS();
    }
}
