namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// Get the status of a device from a serial number
    /// </summary>
    public class DeviceStatusRequest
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
