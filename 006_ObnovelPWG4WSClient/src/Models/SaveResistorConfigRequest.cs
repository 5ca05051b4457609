namespace Obnovel.PWG4.WS.Client.Models
{
    /// <summary>
    /// The request to save the resistor config of a device
    /// </summary>
    public class SaveResistorConfigRequest
    {
        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// The configuration of resistor
        /// </summary>
        public int Config { get; set; }

        /// <summary>
        /// The signature file of the request
        /// </summary>
        public FileWS Signature { get; set; } = new FileWS();
    }
}
