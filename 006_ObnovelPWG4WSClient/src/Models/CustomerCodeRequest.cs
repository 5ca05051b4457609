namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// Get the customer code from a serial number
    /// </summary>
    public class CustomerCodeRequest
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
